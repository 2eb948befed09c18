/*
 * Deadline field for a multi-issue selection. Issues share a deadline when their deadlines are
 * less than a whole day apart, and a shared value is shown as a normal deadline string. Differing
 * or missing values use MULTIPLE mode with empty text. The date editor starts at the shared local
 * deadline or at NONE_DEADLINE. InnerApply writes a chosen value to a given issue's marker and
 * skips when nothing was chosen.
 */
using System;
using vim;


namespace info
{
    using Marker = vim.Marker;
    public class IssueDeadlineMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerEditDate.RefreshData, RefNullable<DateTime>>
    {
        public IssueDeadlineMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Deadline, Marker.OP.EditDeadline)
        {
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.DEADLINE;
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
            RefNullable<DateTime> deadline;
            bool isDifferent;
            GetCurrentValue(out deadline, out isDifferent);
            MarkerInfoCommonField.Mode mode;
            string deadlineText = String.Empty;
            if (isDifferent || deadline == null)
            {
                mode = MarkerInfoCommonField.Mode.MULTIPLE;
            }
            else
            {
                mode = MarkerInfoCommonField.Mode.NORMAL;
                deadlineText = MarkersHelper.GetDeadlineString(deadline.Value);
            }
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), deadlineText, mode, isInherited);
        }

        protected override GUIMarkerEditDate.RefreshData GetEditData()
        {
            RefNullable<DateTime> deadline;
            bool isDifferent;
            GetCurrentValue(out deadline, out isDifferent);
            return new GUIMarkerEditDate.RefreshData()
            {
                OnReturn = ReturnFromEditHandler,
                date = (isDifferent || deadline == null) ? MarkersHelper.NONE_DEADLINE : MarkersHelper.DeadlineLocal(deadline.Value),
                canSelectNone = canSelectNoneOnEdit
            };
        }

        protected override void OpenEdit(GUIMarkerEditDate.RefreshData editData)
        {
            ge.ShowDateEditInfo(new BaseGenericDataProvider<GUIMarkerEditDate.RefreshData>(editData));
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
            {
                // applyImmediately is passed through as is.
                MarkersHelper.ChangeDeadline(issue.data, changedValue.Value, applyImmediately);
            }
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<DateTime> sameData)
        {
            sameData = null;
            DateTime sameValue;
            // TimeSpan.Days truncates toward zero: deadlines 23 hours apart give 0 and match,
            // while 25 hours apart give 1 and differ.
            bool sameFields = aux.ListUtil.IsSameFields(issues.list, (MarkerComponent s) => s.data.Deadline, (DateTime val1, DateTime val2) => (val1 - val2).Days == 0, out sameValue);
            if (sameFields)
            {
                // The value wrapped is the one ListUtil reports as shared, so near-equal deadlines
                // collapse to that single value.
                sameData = new RefNullable<DateTime>(sameValue);
            }
            return sameFields;
        }
    }
}
