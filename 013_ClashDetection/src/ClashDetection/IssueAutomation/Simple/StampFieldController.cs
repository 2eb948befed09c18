/*
 * Shows and edits the stamp abbreviation set directly on a clash test's issue automation, using a
 * stamp picker. Only an explicitly set stamp is read, so the field is never marked as inherited.
 * It warns when the abbreviation matches no stamp known to the project. Opening the editor is
 * refused, with a warning, when no stamp templates are available. Listeners to OnChangesApplied
 * are notified after every confirmed edit.
 */
using amazon.lib;
using System;
using info;
using UnityEngine;
using aux;
using ClashDetection.TestPanel;

namespace ClashDetection.IssueAutomation.Simple
{
	public class StampFieldController : FieldController<StampEditableInfo.RefreshData, StampEditableInfo>
	{
        /// <summary>
        /// Raised after each confirmed edit, whether or not the stored write succeeded.
        /// </summary>
        public event Action OnChangesApplied;

        private StampEditController editController;

        public StampFieldController(StampEditableInfo view, StampEditController editController) : base(view)
        {
            this.editController = editController;
        }

        protected override StampEditableInfo.RefreshData GetViewData()
        {
            string stamp = GetCurrentStampAbbr();

            string warning = null;
            // A stamp whose abbreviation is no longer known still displays, with a warning that
            // quotes the abbreviation.
            if (!string.IsNullOrEmpty(stamp) && !LSingleton<Stamps>.Instance.IsExistsAbreviation(stamp))
                warning = string.Format(UserText.ClashDetection_StampMissing, "\"" + stamp + "\"");

            var cData = new StampEditableInfo.RefreshData
            {
                baseData = GetBaseData(warning),
                text = stamp,
                mode = BaseMultiModeEditableInfo.GetModeFor(!string.IsNullOrEmpty(stamp)),
                isInherited = false
            };
            return cData;
        }


        protected override bool TryOpenEditView()
        {
            // The stored stamp is located in the service's list, or added to it, so the picker can
            // preselect it.
            var stampsDataList = StampSelectableData.GetListFromService();

            StampSelectableData currentSelectedStamp = null;
            string abbr = GetCurrentStampAbbr();

            if (!string.IsNullOrEmpty(abbr))
                currentSelectedStamp = StampSelectableData.TryFindOrAddInCollection(abbr, stampsDataList);

            // With an empty list, the user gets a warning and false is returned, so
            // FieldController does not mark the field as editing.
            if (stampsDataList.Count == 0)
            {
                Trace.Warning(UserText.ThisProjectHasNoStampTemplates);
                return false;
            }

            return editController.TryOpenEdit(stampsDataList, currentSelectedStamp, view.EditBtnTransform, EditController_OnComplete);
        }


        private void EditController_OnComplete(bool isApplyChanges, StampSelectableData newValue)
        {
            if (isApplyChanges)
            {
                // A confirmed empty selection passes a null abbreviation to SetAutomationStamp.
                ApplyEditResult(newValue?.Abr);
            }
            HandleEditViewClosed();
        }

        private void ApplyEditResult(string stampAbbr)
        {
            var result = IssueAutomationHelper.SetAutomationStamp(clashTest, stampAbbr);
            if (!result.IsOk)
            {
                Debug.LogErrorFormat("Failed to set issue automation stamp for clash test {0} - result {1}", clashTest.Name, result);
            }
            OnChangesApplied?.Invoke();
        }

        /// <summary>
        /// Returns the abbreviation only when this test sets the Stamp field itself. Otherwise it
        /// returns null, even if automation data exists.
        /// </summary>
        private string GetCurrentStampAbbr()
		{
            var automationData = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            if (automationData.HasValue)
            {
                if (automationData.Value.IsExist(Evvirel.Clashes.SClashesTestIssueAutomation.Field.Stamp))
                {
                    return automationData.Value.Stamp;
                }
            }
            return null;
        }
    }
}
