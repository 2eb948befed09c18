/*
 * Base for one field of a create-issue action: it holds the view, the view-only flag and whether
 * an edit popup is open. An edit click calls the subclass's TryOpenEditView. On success the flag
 * is set and the view is redrawn in its editing state. The subclass calls HandleEditViewClosed
 * when the popup finishes, which clears the flag and redraws. Every redraw goes through
 * GetViewData.
 */
using info;
using Evvirel.Clashes;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public abstract class CreateIssueFieldController<VIEW_DATA, VIEW> where VIEW : class, IRefreshableBy<VIEW_DATA>, IClearable
	{
		protected VIEW view;

		protected bool isViewOnly { get; private set; }
		protected bool isEditViewOpen { get; private set; }

		public abstract void Clear();
		protected void SetView(VIEW view)
		{
			// Redraws as soon as the view is attached, so it matches data received earlier.
			this.view = view;
			this.RefreshView();
		}

		public virtual void ReleaseView()
		{
			view?.Clear();
			view = null;
		}

		public void RefreshView()
		{
			// Without a view this does nothing; the data is drawn later when SetView is called.
			if (view != null)
			{
				VIEW_DATA viewData = this.GetViewData();
				view.Refresh(viewData);
			}
		}

		public virtual void RefreshData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, bool isViewOnly)
		{
			this.isViewOnly = isViewOnly;
		}

		protected BaseEditableInfo.Data GetBaseData(string warningCaption = null)
		{
			// Wires the edit click to this controller and turns editing off when view-only, so the
			// popup path is reachable only for editable fields.
			return new BaseEditableInfo.Data()
			{
				showSelectionBackground = false,
				EditHandler = View_OnEditClick,
				isEditable = !isViewOnly,
				isEditingNow = this.isEditViewOpen,
				warningCaption = warningCaption
			};
		}

		protected abstract bool TryOpenEditView();
		protected abstract VIEW_DATA GetViewData();

		protected void HandleEditViewClosed()
		{
			if (this.isEditViewOpen)
			{
				this.isEditViewOpen = false;
				this.RefreshView();
			}
		}

		private void View_OnEditClick()
		{
			// Prevents a second popup while one is open. A failed open leaves the flag false and
			// skips the redraw.
			if (!this.isEditViewOpen)
			{
				this.isEditViewOpen = this.TryOpenEditView();
				if (this.isEditViewOpen)
				{
					this.RefreshView();
				}
			}
		}
	}
}
