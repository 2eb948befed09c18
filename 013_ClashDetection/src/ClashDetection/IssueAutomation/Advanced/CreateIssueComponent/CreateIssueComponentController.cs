/*
 * Coordinates the six field controllers of a create-issue action. currentData is the edited value
 * and defaultData supplies values the action does not set, and Refresh pushes both to every field.
 * A field's change request goes through an IssueAutomationHelper setter into a new currentData.
 * The changed field is then refreshed and OnValueChanged fires, so the owner can read Value. Views
 * come and go through SetView and ReleaseView, with edit controllers from the edit context. Data
 * and view may arrive in either order, because hasAnyData decides visibility when the view is
 * attached.
 */
using System;
using System.Collections.Generic;
using Date;
using info;
using Evvirel.Clashes;
using SAdvancedAutomationActionCreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class CreateIssueComponentController
	{
		private CreateIssueActionView view;
		private bool isViewOnly;
		private SAdvancedAutomationActionCreateIssue defaultData;
		/// <summary>
		/// Set true by Refresh and false by Clear. SetView reads it to show or hide the view it
		/// attaches.
		/// </summary>
		private bool hasAnyData = false;

		public event Action OnValueChanged;

		/// <summary>
		/// Never null: after Clear it is a fresh, empty instance.
		/// </summary>
		public SAdvancedAutomationActionCreateIssue Value => this.currentData;

		StampFieldController stampField = new StampFieldController();
		PriorityFieldController priorityField = new PriorityFieldController();
		DeadlineFieldController deadlineField = new DeadlineFieldController();
		AssigneeFieldController assigneeField = new AssigneeFieldController();
		WatchersFieldController watchersField = new WatchersFieldController();
		TagsFieldController tagsField = new TagsFieldController();

		/// <summary>
		/// Starts as an empty instance, so Value is usable before the first Refresh.
		/// </summary>
		private SAdvancedAutomationActionCreateIssue currentData = new SAdvancedAutomationActionCreateIssue();

		/// <summary>
		/// Subscribed once here. The field controllers are assigned only at declaration, so these
		/// handlers stay attached for this object's lifetime.
		/// </summary>
		public CreateIssueComponentController()
		{
			this.stampField.OnChangeValueRequested += StampField_OnChangeValueRequested;
			this.priorityField.OnChangeValueRequested += PriorityField_OnChangeValueRequested;
			this.deadlineField.OnChangeValueRequested += DeadlineField_OnChangeValueRequested;
			this.assigneeField.OnChangeValueRequested += AssigneeField_OnChangeValueRequested;
			this.watchersField.OnChangeValueRequested += WatchersField_OnChangeValueRequested;
			this.tagsField.OnChangeValueRequested += TagsField_OnChangeValueRequested;
		}

		public void Refresh(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, bool isViewOnly)
		{
			// With no view attached yet, visibility is set later in SetView.
			if (this.view != null)
			{
				this.view.Visible = true;
			}
			this.isViewOnly = isViewOnly;
			this.defaultData = defaultData;
			// Holds the instance passed in; each later change replaces it with the value the
			// helper setter returns.
			this.currentData = data;
			this.hasAnyData = true;
			stampField.RefreshData(data, defaultData, isViewOnly);
			priorityField.RefreshData(data, defaultData, isViewOnly);
			deadlineField.RefreshData(data, defaultData, isViewOnly);
			assigneeField.RefreshData(data, defaultData, isViewOnly);
			watchersField.RefreshData(data, defaultData, isViewOnly);
			tagsField.RefreshData(data, defaultData, isViewOnly);
		}

		/// <summary>
		/// Only this controller's data is reset; the field controllers keep their last values until
		/// the next Refresh.
		/// </summary>
		public void Clear()
		{
			this.defaultData = null;
			this.currentData = new SAdvancedAutomationActionCreateIssue();
			this.hasAnyData = false;
			if (this.view != null)
			{
				this.view.Visible = false;
			}
		}

		/// <summary>
		/// view must not be null. Each field gets its own view and edit controller and redraws at
		/// once from the data it already has.
		/// </summary>
		public void SetView(CreateIssueActionView view, IssueAutomationEditContext editContext)
		{
			this.view = view;
			stampField.SetView(view.stampInfo, editContext.StampEditController);
			priorityField.SetView(view.priorityInfo, editContext.PriorityEditController);
			deadlineField.SetView(view.deadlineInfo, editContext.DeadlineEditController);
			assigneeField.SetView(view.assigneeInfo, editContext.AssigneeEditController);
			watchersField.SetView(view.watchersInfo, editContext.WatchersEditController);
			tagsField.SetView(view.tagsInfo, editContext.TagsEditController);
			if (this.hasAnyData)
			{
				this.view.Visible = true;
			}
			else
			{
				this.view.Visible = false;
			}
		}

		/// <summary>
		/// The fields clear and drop their views and edit controllers, but keep their data, so a
		/// later SetView redraws the same content.
		/// </summary>
		public void ReleaseView()
		{
			stampField.ReleaseView();
			priorityField.ReleaseView();
			deadlineField.ReleaseView();
			assigneeField.ReleaseView();
			watchersField.ReleaseView();
			tagsField.ReleaseView();
			this.view = null;
		}

		/// <summary>
		/// Rebuilds each field's view data from its stored value, so captions and warnings pick up
		/// the current language.
		/// </summary>
		public void RefreshLocale()
		{
			stampField.RefreshView();
			priorityField.RefreshView();
			deadlineField.RefreshView();
			assigneeField.RefreshView();
			watchersField.RefreshView();
			tagsField.RefreshView();
		}

		private void StampField_OnChangeValueRequested(string value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionStamp(this.currentData, value);
			// A stamp change goes through the full Refresh, which redraws all six fields and makes
			// the view visible. The other handlers refresh only their own field.
			this.Refresh(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}

		private void PriorityField_OnChangeValueRequested(RefNullable<vim.Marker.PriorityEnum> value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionPriority(this.currentData, value);
			// Only the priority field is redrawn; the other fields keep their current view data.
			priorityField.RefreshData(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}

		private void DeadlineField_OnChangeValueRequested(DerivativeDateData value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionDeadline(this.currentData, value);
			deadlineField.RefreshData(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}

		private void AssigneeField_OnChangeValueRequested(string value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionAssignee(this.currentData, value);
			assigneeField.RefreshData(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}

		private void WatchersField_OnChangeValueRequested(List<string> value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionWatchers(this.currentData, value);
			watchersField.RefreshData(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}

		private void TagsField_OnChangeValueRequested(List<string> value)
		{
			this.currentData = IssueAutomationHelper.SetCreateIssueActionTags(this.currentData, value);
			tagsField.RefreshData(this.currentData, this.defaultData, this.isViewOnly);
			this.OnValueChanged?.Invoke();
		}
	}
}
