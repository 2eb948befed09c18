/*
 * Provides the shared base for the simple tab's field controllers. RefreshData stores the clash
 * test and the view-only flag and then redraws the view from GetViewData. The isEditViewOpen flag
 * is set when a subclass's TryOpenEditView succeeds, so only one editor can be open at a time. It
 * is cleared by HandleEditViewClosed, which subclasses call from their editor completion
 * callbacks.
 */
using amazon.lib;
using info;
using UnityEngine;
using ClashDetection.TestPanel;


namespace ClashDetection.IssueAutomation.Simple
{
	public abstract class FieldController<VIEW_DATA, VIEW> : IFieldController
        where VIEW: class, IRefreshableBy<VIEW_DATA>
	{
        protected VIEW view;
        protected ClashTestDataWrapper clashTest;
        protected bool isEditViewOpen;
        protected bool isViewOnly;

		public FieldController(VIEW view)
		{
            this.view = view;
            // This runs inside the base constructor, before the subclass constructor body assigns
            // its own fields and while clashTest is still null. GetViewData overrides must
            // therefore cope with a null clash test and must not depend on subclass fields.
            RefreshView();
        }

        public void RefreshData(TestPanel.ClashTestDataWrapper clashTest, bool isViewOnly)
		{
            this.clashTest = clashTest;
            this.isViewOnly = isViewOnly;
            RefreshView();
		}

        public void RefreshView()
		{
            if (view != null)
			{
                var viewData = GetViewData();
                view.Refresh(viewData);
            }
		}




        protected abstract VIEW_DATA GetViewData();


        protected abstract bool TryOpenEditView();



		/// <summary>
		/// The field is editable unless view-only, and it shows its editing state while an editor
		/// is open. A null warning means no warning is shown.
		/// </summary>
		protected BaseEditableInfo.Data GetBaseData(string warningCaption = null)
		{
            var bData = new BaseEditableInfo.Data();
            bData.showSelectionBackground = false;
            bData.EditHandler = View_OnEditClick;
            bData.isEditable = !isViewOnly;
            bData.isEditingNow = isEditViewOpen;
            bData.warningCaption = warningCaption;
            return bData;
        }


        /// <summary>
        /// Redraws only if an editor was open, so repeated close calls do nothing.
        /// </summary>
        protected void HandleEditViewClosed()
        {
            if (isEditViewOpen)
            {
                isEditViewOpen = false;
                RefreshView();
            }
        }








        private void View_OnEditClick()
		{
            if ( !isEditViewOpen)
			{
                // The flag takes TryOpenEditView's result, so a failed open leaves the field
                // clickable and unchanged.
                isEditViewOpen = TryOpenEditView();
                if (isEditViewOpen)
                {
                    RefreshView();
                }
            }
        }
	}
}
