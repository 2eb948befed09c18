using System;
using System.Collections.Generic;
using static Markers2;


namespace info
{
    public class IssueIAmWatchingMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
    {
        public event Action<RefNullable<bool>> OnValueEdited = (val) => { };

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get
            {
                return ge.iAmWatchingThisTextController;
            }
        }

        public IssueIAmWatchingMultipleInfo(IssuesHolder issues) : base(issues, vim.Marker.Field.Watchers, new IssueIAmWatcherMultipleInfoAccessChecker(issues, GlobalObservers.isChangeOperationsEnabled))
        {

        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.MYWATCH;
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            RefNullable<bool> value;
            bool isDifferent;
            GetCurrentValue(out value, out isDifferent);
            // A null value, as with a mixed selection, also reads No; isDifferent is passed to the
            // field as well.
            string text = (value != null && value.Value) ? aux.UserText.Yes : aux.UserText.No;
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text, isDifferent, false);
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            return new GUIMarkerEditBool.RefreshData()
            {
                caption = aux.UserText.IAmWatchingThis,
                refvalue = changedValue,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<bool> sameData)
        {
            sameData = null;
            bool sameValue;
            // The per-issue value is whether the current user watches it, so mixed membership
            // leaves sameData null.
            bool sameFields = aux.ListUtil.IsSameFields(issues.list, (MarkerComponent s) => MarkersHelper.UserIsWatcher(s.data), (bool val1, bool val2) => val1 == val2, out sameValue);
            if (sameFields)
            {
                sameData = new RefNullable<bool>(sameValue);
            }
            return sameFields;
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }
        protected override void SaveChanges(RefNullable<bool> editedData)
        {
            // Listeners are raised after the base call and receive changedValue rather than
            // editedData.
            base.SaveChanges(editedData);
            OnValueEdited(changedValue);
        }

        public void HandleUserWantsToRemoveThemInOtherInfo(List<string> emails)
        {
            // Example: another field removes a list that contains the current user while this one
            // holds a pending true. The pending value is dropped and the view refreshed, so the
            // two edits do not disagree.
            if (MarkersHelper.UserIsWatcher(emails) && (changedValue != null) && (changedValue.Value == true))
            {
                changedValue = null;
                RefreshViewData(true);
            }
        }
        public void HandleUserWantsToAddThemInOtherInfo(List<string> emails)
        {
            // The mirror case: adding the current user elsewhere cancels a pending false here.
            if (MarkersHelper.UserIsWatcher(emails) && (changedValue != null) && (changedValue.Value == false))
            {
                changedValue = null;
                RefreshViewData(true);
            }
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null pending value leaves the issue untouched; otherwise the watcher flag is set
            // to it, with the base's applyImmediately.
            if (changedValue != null)
            {
                MarkersHelper.SetIAmWatcher(issue.data, changedValue.Value, applyImmediately);
            }
        }
    }
}
