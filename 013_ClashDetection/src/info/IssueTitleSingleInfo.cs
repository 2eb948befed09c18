/*
 * Shows and edits the title of one issue. The view and the editor start from the marker's
 * notNullTitle, edited titles are cut to 255 characters, and the result is written at once. Unlike
 * the multi-issue field, restore is not offered.
 */
using static vim.Marker;

namespace info
{
	public class IssueTitleSingleInfo : IssueSingleEditableInfo<
		MarkerInfoCommonField.RefreshData, GUIMarkerEditTitle.RefreshData, string>
	{
		private const int MaxIssueTitleLength = 255;

		public IssueTitleSingleInfo(MarkerComponent issue) : base(issue, Field.Title, OP.EditTitle) { }

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.titleFieldController;

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), MarkersHelper.notNullTitle(this.marker), MarkerInfoCommonField.Mode.NORMAL, this.isInherited);
		}

		protected override GUIMarkerEditTitle.RefreshData GetEditData()
		{
			return new GUIMarkerEditTitle.RefreshData
			{
				OnReturn = ReturnFromEditHandler,
				title = MarkersHelper.notNullTitle(this.marker),
				allowRestore = false,
				ValidatorFunc = (title) => title.Length > MaxIssueTitleLength ? title.Substring(0, MaxIssueTitleLength) : title
			};
		}

		protected override void OpenEdit(GUIMarkerEditTitle.RefreshData editData)
		{
			ge.ShowTitleEditInfo(new BaseGenericDataProvider<GUIMarkerEditTitle.RefreshData>(editData));
		}

		protected override void ApplyChanges(string editedData)
		{
			MarkersHelper.ChangeTitle(marker, editedData, true);
		}
	}
}
