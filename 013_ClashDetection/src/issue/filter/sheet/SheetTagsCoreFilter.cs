/*
 * Filters markers by the tags of sheets, in the same CreatedOn and SeenOn modes as the sheet
 * filter. When asked to fill the selection, ConvertIds records the chosen tags and precomputes two
 * sets of sheets: sheets carrying every selected tag (AND) and sheets carrying at least one (OR).
 * MatchFilter then checks the marker only against one of these sets, so it reflects tags and
 * sheets as of the last such ConvertIds call. A sheet with no tags is treated as tagged with the
 * "No tags" option id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using static ralveto.Project;
using vim;

namespace issue.filter.sheet
{
	using Marker = vim.Marker;
	public class SheetTagsCoreFilter : BaseCoreFilter, ISheetFilterDataAccessor, IListFilterDataAccessor, ISheetTagsFilterDataProvider, IListFilterDataProvider<LocalizableData>
	{
		private enum eAmount
		{
			All,
			Some,
			None
		}

		/// <summary>
		/// A mutable struct held in a non-readonly field, so calls on the field change its sets in
		/// place. Create must be used, because a default instance leaves both sets null.
		/// </summary>
		private struct SetsOfSheets
		{
			private HashSet<Sheet> setOfMatchedANDModeSheets;

			private HashSet<Sheet> setOfMatchedORModeSheets;

			public void Clear()
			{
				setOfMatchedANDModeSheets.Clear();
				setOfMatchedORModeSheets.Clear();
			}

			public HashSet<Sheet> GetSet(IssueFilterMode mode)
			{
				switch (mode)
				{
				case IssueFilterMode.AND:
					return setOfMatchedANDModeSheets;
				case IssueFilterMode.OR:
					return setOfMatchedORModeSheets;
				// Modes other than AND and OR have no set: GetSet returns null for them and Add
				// ignores them.
				default:
					return null;
				}
			}

			public void Add(Sheet sheet, IssueFilterMode mode)
			{
				switch (mode)
				{
				case IssueFilterMode.AND:
					setOfMatchedANDModeSheets.Add(sheet);
					break;
				case IssueFilterMode.OR:
					setOfMatchedORModeSheets.Add(sheet);
					break;
				}
			}

			public static SetsOfSheets Create()
			{
				return new SetsOfSheets
				{
					setOfMatchedANDModeSheets = new HashSet<Sheet>(),
					setOfMatchedORModeSheets = new HashSet<Sheet>()
				};
			}
		}

		private const string noTagsOptionGUID = "349122a8-70e7-40c3-9647-3a432a14cb97";

		private const string noTagsOptionString = "No tags";

		private List<string> selectedTags = new List<string>();

		private SetsOfSheets setsOfSheets;

		/// <summary>
		/// Tag list used for sheets without tags, so that selecting the No tags option matches
		/// those sheets.
		/// </summary>
		private List<string> noTagsAsList = new List<string> { "349122a8-70e7-40c3-9647-3a432a14cb97" };

		private SheetsTagsCollector tagsCollector;

		public SheetFilterMode sheetFilterMode { get; private set; }

		public event Action OnSelectedTagsHandled;

		public SheetTagsCoreFilter()
			: base()
		{
			setsOfSheets = SetsOfSheets.Create();
			tagsCollector = LSingleton<SheetsTagsCollector>.Instance;
			sheetFilterMode = SheetFilterMode.CreatedOn;
		}

		public void SetSheetFilterMode(SheetFilterMode mode)
		{
			sheetFilterMode = mode;
		}

		public override bool MatchFilter(Marker marker)
		{
			// NOT mode tests against the OR set, keeping markers not tied to any sheet that
			// carries at least one selected tag. Example: with {A,B} selected, sheet S1 tagged
			// {A,B} and S2 tagged {A}, AND tests against {S1}, while OR and NOT test against
			// {S1,S2}.
			if (!selectedTags.Any())
			{
				return true;
			}
			if (sheetFilterMode == SheetFilterMode.CreatedOn)
			{
				bool result = true;
				if (filterMode == IssueFilterMode.AND || filterMode == IssueFilterMode.OR)
				{
					result = SheetFilterHelper.IsMatchCreatedOnFilter(marker, setsOfSheets.GetSet(filterMode));
				}
				else if (filterMode == IssueFilterMode.NOT)
				{
					result = !SheetFilterHelper.IsMatchCreatedOnFilter(marker, setsOfSheets.GetSet(IssueFilterMode.OR));
				}
				return result;
			}
			if (sheetFilterMode == SheetFilterMode.SeenOn)
			{
				bool seenOnResult = true;
				if (filterMode == IssueFilterMode.AND || filterMode == IssueFilterMode.OR)
				{
					seenOnResult = SheetFilterHelper.IsMatchSeenOnFilter(marker, setsOfSheets.GetSet(filterMode));
				}
				else if (filterMode == IssueFilterMode.NOT)
				{
					seenOnResult = !SheetFilterHelper.IsMatchSeenOnFilter(marker, setsOfSheets.GetSet(IssueFilterMode.OR));
				}
				return seenOnResult;
			}
			return true;
		}

		public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
		{
			HashSet<string> allTags = GetAllTags();
			ListFilterData<LocalizableData> tag = new ListFilterData<LocalizableData>();
			tag.id = "349122a8-70e7-40c3-9647-3a432a14cb97";
			// The No tags row is built first and is localized. Tag rows use their raw text as the
			// caption and are not localized.
			tag.orderString = "X";
			tag.isSelected = selectedTags.Contains("349122a8-70e7-40c3-9647-3a432a14cb97");
			LocalizableData specificData = default(LocalizableData);
			specificData.caption = "No tags";
			specificData.shouldLocalize = true;
			tag.specificData = specificData;
			yield return tag;
			foreach (string tagStr in allTags)
			{
				tag = new ListFilterData<LocalizableData>();
				tag.id = tagStr;
				tag.orderString = tagStr;
				tag.isSelected = selectedTags.Contains(tagStr);
				specificData = default(LocalizableData);
				specificData.caption = tagStr;
				specificData.shouldLocalize = false;
				tag.specificData = specificData;
				yield return tag;
			}
		}

		protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
		{
			existings = new HashSet<string>();
			missings = new HashSet<string>();
			HashSet<string> allTags = GetAllTags();
			// Clearing comes first so the rebuilt selection holds only ids from this call.
			if (fillSelectedDataFromIds)
			{
				selectedTags.Clear();
				setsOfSheets.Clear();
			}
			foreach (string id in ids)
			{
				// An id counts as existing if it is the No tags option or a tag currently known to
				// the collector; any other id is reported as missing.
				if (id == "349122a8-70e7-40c3-9647-3a432a14cb97" || allTags.Contains(id))
				{
					existings.Add(id);
					if (fillSelectedDataFromIds)
					{
						selectedTags.Add(id);
					}
				}
				else
				{
					missings.Add(id);
				}
			}
			if (fillSelectedDataFromIds)
			{
				// Handlers run after selectedTags is rebuilt but before the sheet sets are
				// refilled, and they also run when the selection ends up empty.
				this.OnSelectedTagsHandled?.Invoke();
				if (!selectedTags.Any())
				{
					return;
				}
				foreach (Sheet sheet in SheetsHelper.GetSheets())
				{
					List<string> sheetTags = null;
					sheetTags = ((sheet.tags == null || sheet.tags.Count <= 0) ? noTagsAsList : sheet.tags);
					// A sheet that matches none of the selected tags goes into neither set.
					switch (CompareSelectedTagsAndSheetTags(sheetTags))
					{
					case eAmount.All:
						setsOfSheets.Add(sheet, IssueFilterMode.AND);
						setsOfSheets.Add(sheet, IssueFilterMode.OR);
						break;
					case eAmount.Some:
						setsOfSheets.Add(sheet, IssueFilterMode.OR);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Compares each selected tag's membership with the first tag's. All present gives All,
		/// none present gives None, and any mix gives Some and stops early. Example: {A,B} selected
		/// on a sheet tagged {A} starts at All, then B is missing, so the result is Some. An empty
		/// selection gives None.
		/// </summary>
		private eAmount CompareSelectedTagsAndSheetTags(List<string> sheetTags)
		{
			eAmount result = eAmount.None;
			bool firstContained = false;
			bool isFirst = true;
			foreach (string selectedTag in selectedTags)
			{
				bool contained = sheetTags.Contains(selectedTag);
				if (isFirst)
				{
					firstContained = contained;
					result = ((!contained) ? eAmount.None : eAmount.All);
					isFirst = false;
				}
				else if (firstContained != contained)
				{
					result = eAmount.Some;
					break;
				}
			}
			return result;
		}

		private HashSet<string> GetAllTags()
		{
			return tagsCollector.GetAll();
		}
	}
}
