/*
 * Turns a set of sheet ids into the list of selected sheets and matches markers against that list.
 * The reserved CURRENT_SHEET_ID stands for whichever sheet is current. When that id is selected,
 * SetCurrentSheet swaps the old current sheet for the new one, so the selection follows sheet
 * changes. ConvertIds sorts ids into existing and missing. In fill mode it also rebuilds the
 * selection and raises OnSelectedSheetsChanged.
 */
using markup;
using System;
using System.Collections.Generic;
using static ralveto.Project;

namespace issue.filter.sheet
{
	public class BaseSheetCoreFilter : BaseCoreFilter
	{
		/// <summary>
		/// Reserved id for the "current sheet" choice; it is never looked up as a sheet UUID.
		/// </summary>
		public const string CURRENT_SHEET_ID = "_Current_Sheet_Key_";

		#region Events

		public event System.Action OnSelectedSheetsChanged;
		#endregion

		#region Properties

		public List<Sheet> selectedSheets { get; private set; }

		public bool HasCurrentSheetFilter { get; private set; }

		public Sheet currentSheet { get; private set; }
		#endregion

		public BaseSheetCoreFilter() : base()
		{
			this.selectedSheets = new List<Sheet>();
		}

		public void SetCurrentSheet(Sheet sheet)
		{
			// The old current sheet is replaced only if the current-sheet id is selected;
			// otherwise the selection is left alone.
			if (this.HasCurrentSheetFilter)
			{
				this.selectedSheets.Remove(this.currentSheet);
				this.selectedSheets.Add(sheet);
			}

			this.currentSheet = sheet;
		}

		/// <summary>
		/// With fillSelectedDataFromIds false, ids are only sorted into existing and missing, and
		/// no state changes. For example, ids {CURRENT_SHEET_ID, "x"} with "x" unknown give
		/// existings {CURRENT_SHEET_ID} and missings {"x"}. In fill mode the same ids also set
		/// selectedSheets to the current sheet, if there is one, and set HasCurrentSheetFilter to
		/// true.
		/// </summary>
		protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
		{
			existings = new HashSet<string>();
			missings = new HashSet<string>();

			if (fillSelectedDataFromIds)
			{
				this.selectedSheets.Clear();
			}

			bool hasCurrentSheetMention = false;

			foreach (string id in ids)
			{
				bool missing = false;
				// The reserved id always counts as existing, even when no current sheet is set.
				if (id == CURRENT_SHEET_ID)
				{
					if (fillSelectedDataFromIds)
					{
						hasCurrentSheetMention = true;

						if (this.currentSheet != null)
						{
							this.selectedSheets.Add(this.currentSheet);
						}
					}
				}
				else
				{
					Sheet sheet = SheetsHelper.GetSheetDocByUUID(id);

					if (sheet != null)
					{
						if (fillSelectedDataFromIds)
						{
							this.selectedSheets.Add(sheet);
						}
					}
					else
					{
						missing = true;
					}
				}

				if (missing)
				{
					missings.Add(id);
				}
				else
				{
					existings.Add(id);
				}
			}

			// The flag and the event are updated only when the selection was rebuilt.
			if (fillSelectedDataFromIds)
			{
				this.HasCurrentSheetFilter = hasCurrentSheetMention;
				this.OnSelectedSheetsChanged?.Invoke();
			}
		}

		/// <summary>
		/// fake sheet data to display information about current sheet selection in list 
		/// </summary>
		public ListFilterData<SheetData> GetCurrentSheetData()
		{
			// The row shows as selected when the reserved id is among the found ids; its tooltip
			// names the current sheet, or shows None when no sheet is current.
			HashSet<string> ids = this.GetFoundIds();

			return new ListFilterData<SheetData>
			{
				id = CURRENT_SHEET_ID,
				orderString = "___",
				isSelected = ids.Contains(CURRENT_SHEET_ID),
				specificData = new SheetData
				{
					caption = aux.UserText.CurrentSheet,
					tooltip = (this.currentSheet == null) ? aux.UserText.None : aux.DocumentHelper.GetFullName(this.currentSheet)
				}
			};
		}

		public void SetFilterByCurrentSheet()
		{
			// Turns on the reserved current-sheet item in OR mode.
			ToggleItemState(CURRENT_SHEET_ID, true, true, IssueFilterMode.OR);
		}

		public override bool MatchFilter(vim.Marker data)
		{
			// In OR mode a marker passes when it matches the selected sheets, and in NOT mode when
			// it does not. Any other mode returns false.
			bool isMatch = SheetFilterHelper.IsMatchCreatedOnFilter(data, this.selectedSheets);
			return (filterMode == IssueFilterMode.OR & isMatch)
				|| (filterMode == IssueFilterMode.NOT && !isMatch);
		}
	}

}
