/*
 * Writer with one Write overload each for absolute and derivative date data.
 */
using Evvirel;

namespace Date.Filter.Serialization
{
	public interface IDateDataWriter
	{
		void Write ( AbsoluteDateData dateData );

		void Write ( DerivativeDateData dateData );
	}
}
