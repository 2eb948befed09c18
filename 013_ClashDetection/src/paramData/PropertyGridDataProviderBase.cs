/*
 * Shared base for the property-grid providers. It keeps the source id and a list of rows, offers
 * TryAdd helpers that skip rows with a missing key or value, and sorts rows by OrderNumber.
 * Subclasses fill the list and decide whether rows arrive at once or after a download.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace paramData
{
	public abstract class PropertyGridDataProviderBase : IPropertyGridDataProvider
	{
		protected readonly string sourceObjectId;

		protected List<IParamData> paramDatas = new List<IParamData>();

		protected PropertyGridDataProviderBase(string sourceObjectId = null)
		{
			this.sourceObjectId = sourceObjectId;
		}


		public abstract bool RequiresExtraDownload { get; }

		public abstract event Action<IPropertyGridDataProvider> OnDownloadFinished;

		public abstract void DownloadExtraParamDatas();

		public abstract List<IParamData> GetInstantParamDatas();

		protected void SortParamDatas()
		{
			// List.Sort is not stable, so rows that share an order number may change places.
			if (paramDatas.Any())
				paramDatas.Sort((a, b) => a.OrderNumber.CompareTo(b.OrderNumber));
		}

		protected void TryAddDataField(string key, DateTime? date, int order)
		{
			if (!string.IsNullOrEmpty(key) && date.HasValue)
			{
				paramDatas.Add(new ParamDataDateTime(key, date.Value, order));
			}
		}

		protected void TryAddStringField(string key, string value, int order, bool forseCreateWithNullOrEmptyValue = false)
		{
			if (!string.IsNullOrEmpty(key) && (forseCreateWithNullOrEmptyValue || !string.IsNullOrEmpty(value)))
			{
				paramDatas.Add(new ParamDataString(key, value, order));
			}
		}

		protected void TryAddUserField(string key, string name, int order, string email = null)
		{
			if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(name))
			{
				paramDatas.Add(new ParamDataUserName(key, name, order, email));
			}
		}

		protected void TryAddSizeField(long? size)
		{
			// A null or zero size adds no row.
			if (size.HasValue && size != 0)
			{
				paramDatas.Add(new ParamDataSize(size.Value));
			}
		}

		/// <summary>
		/// Matches by source id only, so two providers that both have a null id, like the Procore
		/// ones, count as equal.
		/// </summary>
		public bool SourceObjectEquals(PropertyGridDataProviderBase other)
		{
			if (other == null)
				return false;
			return this.sourceObjectId == other.sourceObjectId;
		}
	}
}
