/*
 * Base for fields that edit several clash tests at once and track a single edit-open flag.
 * GetBaseData wires the view's edit button to View_OnEditClick. That handler asks the subclass to
 * open its editor and refreshes only if opening succeeded. Subclasses call HandleEditViewClosed
 * when their editor closes, which resets the flag and refreshes.
 */
using ClashDetection.TestPanel;
using System.Collections.Generic;
using info;

namespace ClashDetection.TestPanel.Info
{
    public abstract class BaseMultiEditFieldController<VIEW_DATA, VIEW> : BaseFieldController<VIEW_DATA, VIEW>
        where VIEW : BaseEditableInfo, IRefreshableBy<VIEW_DATA>
    {
        protected List<ClashTestDataWrapper> clashTests;
        /// <summary>
        /// Fed into every view refresh as isEditingNow, so the field shows its editing state.
        /// </summary>
        protected bool isEditViewOpen;
        
        protected abstract bool TryOpenEditView();

        public BaseMultiEditFieldController(List<ClashTestDataWrapper> clashTests)
        {
            this.clashTests = clashTests;
        }
        
        protected BaseEditableInfo.Data GetBaseData(string warningCaption = null)
        {
            return new BaseEditableInfo.Data
            {
                showSelectionBackground = false,
                EditHandler = View_OnEditClick,
                isEditable = true,
                isEditingNow = isEditViewOpen,
                warningCaption = warningCaption,
            };
        }
        
        protected void HandleEditViewClosed()
        {
            // The guard stops a second close notification from refreshing again.
            if (isEditViewOpen)
            {
                isEditViewOpen = false;
                RefreshView();
            }
        }

        private void View_OnEditClick()
        {
            if (!isEditViewOpen)
            {
                // Clicks while already open are ignored. A false result leaves the flag unset and
                // skips the refresh.
                isEditViewOpen = TryOpenEditView();
                if (isEditViewOpen)
                {
                    RefreshView();
                }
            }
        }
    }
}
