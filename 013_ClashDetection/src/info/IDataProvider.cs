/*
 * Covariant data source with a change event, and a contravariant setter for injecting a provider.
 */
using System;

namespace info
{
	public interface IDataProvider<out DATA>
	{
		event Action OnDataChanged;
		DATA GetData();
	}
	
	public interface ISetProvider<in DATA_PROVIDER>
	{
		void SetProvider(DATA_PROVIDER provider);
	}
}
