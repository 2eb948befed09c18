/*
 * Wraps a BaseSheetCoreFilter, forwards most calls to it, and adds a sheet filter mode, CreatedOn
 * or SeenOn, that changes how MatchFilter tests markers. The mode travels inside filtering rules
 * as one extra id, CREATED_ON_MODE_GUID. GetCurrentRule adds that id while the mode is CreatedOn,
 * and ApplyRule, IsCurrentOriginalRule, Toggle, MultiToggle and TestConvertIds strip it before the
 * base filter sees the ids. The base filter's selected-sheets change event is re-raised as this
 * class's own event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project;

namespace issue.filter.sheet
{
	public class SheetCoreFilter : IRuleBasedCoreFilter, ICoreFilter, ISheetFilterDataAccessor, IListFilterDataAccessor, ISheetFilterDataProvider, IListFilterDataProvider<SheetData>
	{
		public const string CREATED_ON_MODE_GUID = "f7866d11-a54d-4d30-8ced-71d9127fc0b1";

		/// <summary>
		/// Order of the modes in the mode switch. Views use a mode's index in this list as the
		/// switch's starting position, so CreatedOn is 0 and SeenOn is 1.
		/// </summary>
		private static readonly List<SheetFilterMode> _modes = new List<SheetFilterMode>
		{
			SheetFilterMode.CreatedOn,
			SheetFilterMode.SeenOn
		};

		private Markers2 markers2;

		private BaseSheetCoreFilter baseFilter;

		public static List<SheetFilterMode> Modes => _modes;

		public event Action OnSelectedSheetsChanged;

		public List<Sheet> selectedSheets => baseFilter.selectedSheets;

		public Sheet currentSheet => baseFilter.currentSheet;

		public IssueFilterMode filterMode => baseFilter.filterMode;

		public bool HasCurrentSheetFilter => baseFilter.HasCurrentSheetFilter;

		public SheetFilterMode sheetFilterMode { get; private set; }

		public SheetCoreFilter()
		{
			baseFilter = new BaseSheetCoreFilter();
			baseFilter.OnSelectedSheetsChanged += HandleBaseSelectedSheetsChanged;
			markers2 = aux.Singleton<Markers2>.Instance;
			sheetFilterMode = SheetFilterMode.CreatedOn;
		}

		private void HandleBaseSelectedSheetsChanged()
		{
			if (this.OnSelectedSheetsChanged != null)
			{
				this.OnSelectedSheetsChanged();
			}
		}

		public void SetSheetFilterMode(SheetFilterMode mode)
		{
			sheetFilterMode = mode;
		}

		/// <summary>
		/// Yields one row per sheet from SheetsHelper, using the full name as caption, tooltip and
		/// sort string, then a final row for the current sheet taken from the base filter.
		/// </summary>
		public IEnumerable<ListFilterData<SheetData>> GetDatas()
		{
			List<Sheet> sheets = SheetsHelper.GetSheets();
			HashSet<string> selectedIds = GetFoundIds();
			foreach (Sheet sheet in sheets)
			{
				string id = ConvertToId(sheet);
				string fullName = aux.DocumentHelper.GetFullName(sheet);
				ListFilterData<SheetData> item = new ListFilterData<SheetData>
				{
					id = id,
					orderString = fullName,
					isSelected = selectedIds.Contains(id),
					specificData = new SheetData
					{
						caption = fullName,
						tooltip = fullName
					}
				};
				yield return item;
			}
			yield return GetCurrentSheetData();
		}

		private IFilteringRule FilterRule(IFilteringRule rule, out bool hasCreatedOnModeInIds)
		{
			return new FilteringRule(FilterIds(rule.ids, out hasCreatedOnModeInIds), rule.filterMode);
		}

		private HashSet<string> FilterIds(IEnumerable<string> ids)
		{
			bool hasCreatedOnModeInIds;
			return FilterIds(ids, out hasCreatedOnModeInIds);
		}

		/// <summary>
		/// Copies the ids into a new set, so the caller's collection is not changed and duplicates
		/// collapse, and reports whether the mode id was present.
		/// </summary>
		private HashSet<string> FilterIds(IEnumerable<string> ids, out bool hasCreatedOnModeInIds)
		{
			HashSet<string> hashSet = new HashSet<string>(ids);
			hasCreatedOnModeInIds = hashSet.Remove("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
			return hashSet;
		}

		public static string ConvertToId(Sheet sheet)
		{
			return SheetFilterWarapper.GetId(sheet);
		}

		public ListFilterData<SheetData> GetCurrentSheetData()
		{
			return baseFilter.GetCurrentSheetData();
		}

		public void SetFilterByCurrentSheet()
		{
			baseFilter.SetFilterByCurrentSheet();
		}

		public void SetFilterMode(IssueFilterMode mode)
		{
			baseFilter.SetFilterMode(mode);
		}

		public HashSet<string> GetFoundIds()
		{
			return baseFilter.GetFoundIds();
		}

		public int GetSelectedCount()
		{
			return baseFilter.GetSelectedCount();
		}

		public void SetCurrentSheet(Sheet sheet)
		{
			baseFilter.SetCurrentSheet(sheet);
		}

		public bool IsOriginalIdsAny()
		{
			return baseFilter.IsOriginalIdsAny();
		}

		public void Refresh()
		{
			baseFilter.Refresh();
		}

		public bool Reset()
		{
			return baseFilter.Reset();
		}

		public bool Clear()
		{
			return baseFilter.Clear();
		}

		public void ApplyRule(IFilteringRule rule)
		{
			bool hasCreatedOnModeInIds;
			IFilteringRule filteredRule = FilterRule(rule, out hasCreatedOnModeInIds);
			// If the rule is empty, or its only id is the mode id, the method returns early and
			// leaves both the mode and the base selection unchanged. Otherwise the mode id decides
			// the mode: {sheetA, mode id} gives CreatedOn, and {sheetA} alone gives SeenOn.
			if (!filteredRule.ids.Any())
			{
				return;
			}
			SetSheetFilterMode(hasCreatedOnModeInIds ? SheetFilterMode.CreatedOn : SheetFilterMode.SeenOn);
			baseFilter.ApplyRule(filteredRule);
		}

		public void Toggle(string id)
		{
			// The mode id is not a sheet, so toggling it does nothing.
			if (id != "f7866d11-a54d-4d30-8ced-71d9127fc0b1")
			{
				baseFilter.Toggle(id);
			}
		}

		public void MultiToggle(HashSet<string> ids, bool state)
		{
			HashSet<string> filteredIds = FilterIds(ids);
			baseFilter.MultiToggle(filteredIds, state);
		}

		public bool MatchFilter(vim.Marker data)
		{
			// No selected sheets means no filtering. CreatedOn hands the whole test to the base
			// filter. SeenOn checks whether any selected sheet's marker cache holds the marker; OR
			// then keeps matches and NOT keeps non-matches.
			if (!baseFilter.selectedSheets.Any())
			{
				return true;
			}
			if (sheetFilterMode == SheetFilterMode.CreatedOn)
			{
				return baseFilter.MatchFilter(data);
			}
			bool isMatch = false;
			if (sheetFilterMode == SheetFilterMode.SeenOn)
			{
				isMatch = SheetFilterHelper.IsMatchSeenOnFilter(data, baseFilter.selectedSheets);
				return (filterMode == IssueFilterMode.OR && isMatch) || (filterMode == IssueFilterMode.NOT && !isMatch);
			}
			return true;
		}

		public IFilteringRule GetCurrentRule()
		{
			IFilteringRule currentRule = baseFilter.GetCurrentRule();
			// The mode id is appended only to a non-empty rule in CreatedOn mode. An empty rule
			// stays empty, and SeenOn is encoded by the id's absence.
			if (currentRule != null && currentRule.ids.Any() && sheetFilterMode == SheetFilterMode.CreatedOn)
			{
				currentRule.ids.Add("f7866d11-a54d-4d30-8ced-71d9127fc0b1");
			}
			return currentRule;
		}

		public bool IsCurrentOriginalRule(IFilteringRule rule)
		{
			bool hasCreatedOnModeInIds;
			IFilteringRule filteredRule = FilterRule(rule, out hasCreatedOnModeInIds);
			// For a non-empty rule, equality also requires the mode encoded in the rule to equal
			// the current mode. An empty rule is compared by the base filter alone.
			if (filteredRule.ids.Any())
			{
				return hasCreatedOnModeInIds == (sheetFilterMode == SheetFilterMode.CreatedOn) && baseFilter.IsCurrentOriginalRule(filteredRule);
			}
			return baseFilter.IsCurrentOriginalRule(filteredRule);
		}

		public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
		{
			HashSet<string> filteredIds = FilterIds(ids);
			baseFilter.TestConvertIds(filteredIds, out existings, out missings);
		}
	}
}
