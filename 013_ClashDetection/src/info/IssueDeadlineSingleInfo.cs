/*
 * Deadline field for one issue. The view text is the formatted deadline, editability comes from
 * EditButtonInteractable, and the inherited flag is passed on. Editing opens the date editor at
 * the marker's local deadline and lets it offer no date when canSelectNoneOnEdit allows. A
 * non-null result is applied to the marker immediately; a null one is ignored.
 */
using System;
using vim;


namespace info
{
    using Marker = vim.Marker;
    public class IssueDeadlineSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditDate.RefreshData, RefNullable<DateTime>>
    {
        public IssueDeadlineSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Deadline, Marker.OP.EditDeadline)
        {
        }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get
            {
                return ge.deadlineFieldController;
            }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            // Red (the deadline style) when MarkersHelper.IsDeadline reports the marker as at its deadline.
            MarkerInfoCommonField.eStyle style = (MarkersHelper.IsDeadline(marker) ? MarkerInfoCommonField.eStyle.Red : MarkerInfoCommonField.eStyle.Normal);
            // The text is formatted from marker.Deadline, while the editor starts from
            // DeadlineLocal(marker).
            string text = MarkersHelper.GetDeadlineString(marker.Deadline);
            return new MarkerInfoCommonField.RefreshData()
            {
                EditHandler = HandleEdit,
                isEditable = EditButtonInteractable(),
                isInherited = isInherited,
                mode = MarkerInfoCommonField.Mode.NORMAL,
                style = style,
                text = text
            };
        }

        protected override GUIMarkerEditDate.RefreshData GetEditData()
        {
            return new GUIMarkerEditDate.RefreshData()
            {
                OnReturn = ReturnFromEditHandler,
                date = MarkersHelper.DeadlineLocal(marker),
                canSelectNone = canSelectNoneOnEdit
            };
        }

        protected override void OpenEdit(GUIMarkerEditDate.RefreshData editData)
        {
            ge.ShowDateEditInfo(new BaseGenericDataProvider<GUIMarkerEditDate.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<DateTime> editedData)
        {
            // The third argument is true, so the change is applied at once, unlike the multi-issue
            // variant.
            if (editedData != null)
                MarkersHelper.ChangeDeadline(marker, editedData.Value, true);
        }
    }
}
