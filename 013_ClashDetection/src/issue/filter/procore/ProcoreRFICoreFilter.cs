/*
 * Filters markers by whether they are linked to a Procore RFI, offering two fixed list options,
 * "RFI" and "Not connected". GetDatas builds the list rows and marks a row selected when its id is
 * among the found ids from the base filter. ConvertIds splits incoming ids into known and unknown
 * ones and, when asked, rebuilds the enum selection that MatchFilter reads.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace issue.filter.procore
{
	public sealed class ProcoreRFICoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
	{
		public enum Type
		{
			RFI,
			NotConnected
		}

		private const string rfiId = "RFI";

		private const string rfiCaption = "RFI";

		private const string notConnectedId = "Not connected";

		/// <summary>
		/// Maps each supported id string to its option. supportedIds is built from these keys, so
		/// adding an entry here makes ConvertIds accept that id.
		/// </summary>
		public static readonly Dictionary<string, Type> idToEnum = new Dictionary<string, Type>
		{
			{
				"RFI",
				Type.RFI
			},
			{
				"Not connected",
				Type.NotConnected
			}
		};

		public static readonly HashSet<string> supportedIds = new HashSet<string>(idToEnum.Keys);

		private HashSet<Type> currentSelection = new HashSet<Type>();

		public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
		{
			yield return GetData("RFI", "RFI", 1);
			yield return GetData("Not connected", UserText.NotConnected, 2);
		}

		private ListFilterData<LocalizableData> GetData(string id, string caption, int order)
		{
			HashSet<string> foundIds = GetFoundIds();
			return new ListFilterData<LocalizableData>
			{
				id = id,
				isSelected = foundIds.Contains(id),
				orderString = order.ToString(),
				specificData = new LocalizableData
				{
					caption = caption,
					shouldLocalize = true
				}
			};
		}

		protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
		{
			existings = new HashSet<string>();
			missings = new HashSet<string>();
			foreach (string id in ids)
			{
				if (supportedIds.Contains(id))
				{
					existings.Add(id);
				}
				else
				{
					missings.Add(id);
				}
			}
			if (fillSelectedDataFromIds)
			{
				currentSelection.Clear();
				foreach (string existing in existings)
				{
					if (idToEnum.TryGetValue(existing, out var value))
					{
						currentSelection.Add(value);
					}
				}
			}
		}

		public override bool MatchFilter(vim.Marker data)
		{
			// An empty selection lets every marker through. Otherwise each marker falls into
			// exactly one option, RFI or NotConnected. OR mode keeps the marker when that option
			// is selected, NOT mode keeps it when it is not, and any other mode yields false.
			if (!currentSelection.Any())
			{
				return true;
			}
			bool isSelected = currentSelection.Contains(ProcoreHelper.IsProcoreRFI(data) ? Type.RFI : Type.NotConnected);
			return (filterMode == IssueFilterMode.OR && isSelected) || (filterMode == IssueFilterMode.NOT && !isSelected);
		}
	}
}
