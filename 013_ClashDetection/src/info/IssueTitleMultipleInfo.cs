/*
 * Edits the title of several issues at once. The issues share a value only when all their
 * notNullTitle results are equal. Otherwise the view shows multiple mode and the editor opens
 * empty. SetTitleFromTemplate feeds a title in as if the user had entered it, and edited titles
 * are cut to 255 characters before InnerApply writes them to each issue.
 */
using aux;
using static vim.Marker;

namespace info
{
	public class IssueTitleMultipleInfo : IssueMultipleEditableInfoNullable<
		MarkerInfoCommonField.RefreshData, GUIMarkerEditTitle.RefreshData, string> 
	{
		private const int MaxIssueTitleLength = 255;

		public IssueTitleMultipleInfo(IssuesHolder issues) : base(issues, Field.Title, OP.EditTitle)
		{
		}

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.titleFieldController;

		public void SetTitleFromTemplate(string title)
		{
			ReturnFromEditHandler(title);
		}

		protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.TITLE;

		protected override GUIMarkerEditTitle.RefreshData GetEditData()
		{
			GetCurrentValue(out string currentValue, out bool isMultipleNotUsed);
			// Differing titles, or a null shared value, start the editor empty rather than with
			// one issue's title.
			string editValue = isMultipleNotUsed || currentValue == null ? string.Empty : currentValue;

			return new GUIMarkerEditTitle.RefreshData()
			{
				OnReturn = ReturnFromEditHandler,
				title = editValue,
				allowRestore = true,
				ValidatorFunc = (title) => title != null && title.Length > MaxIssueTitleLength ? title.Substring(0, MaxIssueTitleLength) : title
			};
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			GetCurrentValue(out string currentValue, out bool isMultiple);

			MarkerInfoCommonField.Mode mode;
			string titleToShow = string.Empty;

			// Multiple mode leaves titleToShow as string.Empty; only a single shared non-null
			// title is displayed.
			if (isMultiple || currentValue == null)
			{
				mode = MarkerInfoCommonField.Mode.MULTIPLE;
			}
			else
			{
				mode = MarkerInfoCommonField.Mode.NORMAL;
				titleToShow = currentValue;
			}

			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), titleToShow, mode, this.isInherited);
		}

		protected override void InnerApply(MarkerComponent issue)
		{
			MarkersHelper.ChangeTitle(issue.data, this.changedValue, this.applyImmediately);
		}

		protected override bool IsSameFileds(IssuesHolder issues, out string sameData) =>
			ListUtil.IsSameFields(issues.list, s => MarkersHelper.notNullTitle(s.data), (val1, val2) => val1 == val2, out sameData);

		protected override void OpenEdit(GUIMarkerEditTitle.RefreshData editData)
		{
			ge.ShowTitleEditInfo(new BaseGenericDataProvider<GUIMarkerEditTitle.RefreshData>(editData));
		}
	}
}
