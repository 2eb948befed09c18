/*
 * Groups the stamp, priority, assignee and deadline quick-action controllers for a set of clash
 * tests, and forwards view binding, release and refresh to each of them. Sub-controllers that are
 * toggle consumers are registered in a hotkey queue, and input is routed through that queue. The
 * panel is visible only when access is granted and every test uses simple automation. A change
 * applied by the stamp controller refreshes the other sub-controllers.
 */
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Date.DateDataHelper;
using Object = UnityEngine.Object;

namespace ClashDetection.TestPanel.Info
{
	public class IssueAutomationMultipleActionsFieldController : IFieldController, input2.IToggleConsumer
	{
		private List<ClashTestDataWrapper> clashTests;
		private System.Func<bool> accessChecker;

		private List<IFieldController> subControllers = new List<IFieldController>();
		/// <summary>
		/// Kept in its own field so its change event can be handled and so it can be skipped when
		/// that event refreshes the others.
		/// </summary>
		private StampAutomationQuickActionController stampController;

		private input2.tools.ConsumersQueueFirstActive hotkeysQueue = new input2.tools.ConsumersQueueFirstActive("Issue automation quick actions", true);
		private IssueAutomationMultipleActionsInfo view;

		public IssueAutomationMultipleActionsFieldController(List<ClashTestDataWrapper> clashTests, System.Func<bool> accessChecker)
		{
			this.clashTests = clashTests;
			this.accessChecker = accessChecker;

			stampController = new StampAutomationQuickActionController(clashTests);
			stampController.OnChangesApplied += StampController_OnChangesApplied;
			AddField(stampController);
			AddField(new PriorityAutomationQuickActionController(clashTests));
			AddField(new AssigneeAutomationQuickActionController(clashTests));
			AddField(new DeadlineAutomationQuickActionController(clashTests));
		}

		public void SetView(ClashTestSettingsPanel view)
		{
			this.view = view.multiActionsInfo;
			foreach (var controller in subControllers)
			{
				controller.SetView(view);
			}
			// Refreshes only after every child has been bound, so child refreshes have views to
			// update.
			RefreshView();
		}

		public void ReleaseView()
		{
			foreach (var controller in subControllers)
			{
				controller.ReleaseView();
			}
			view = null;
		}

		public void RefreshView()
		{
			if (view != null)
			{
				// Here a null checker means no access, unlike the import and labels controllers,
				// where null means allowed.
				bool hasAccess = accessChecker != null && accessChecker();
				// All returns true for an empty list, so an empty set of tests counts as all
				// simple.
				bool allSimple = clashTests.All(clash => ClashDetection.IssueAutomation.IssueAutomationHelper.IsSimpleAutomation(clash));
				view.Visible = hasAccess && allSimple;
				// When any test is advanced, the sub-fields are not refreshed and keep whatever
				// they last showed.
				if (allSimple)
				{
					foreach (var field in subControllers)
					{
						field.RefreshView();
					}
				}
			}
		}

		private void AddField(IFieldController fieldController)
		{
			subControllers.Add(fieldController);
			// Only controllers that implement IToggleConsumer receive hotkey input.
			if (fieldController is input2.IToggleConsumer toggleConsumer)
			{
				hotkeysQueue.Register(toggleConsumer);
			}
		}

		private void StampController_OnChangesApplied()
		{
			foreach (var controller in subControllers)
			{
				// Skips the stamp controller, which raised the event.
				if (controller != stampController)
				{
					controller.RefreshView();
				}
			}
		}

		/// <summary>
		/// The group is active exactly when the queue reports an active consumer.
		/// </summary>
		public bool IsActive => hotkeysQueue.IsActive;

		public void Consume(input2.IReusableData inputData)
		{
			hotkeysQueue.Consume(inputData);
		}

		public void Fill(input2.Input2Log log)
		{
			hotkeysQueue.Fill(log);
		}
	}
}
