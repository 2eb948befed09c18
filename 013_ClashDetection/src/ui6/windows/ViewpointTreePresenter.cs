/*
 * Shows and hides the viewpoint tree window and feeds it hotkeys. Its trigger list comes from the
 * view's controller when the presenter is built, and the controller's focus event is reported as
 * an interaction with this window.
 */
using aux;
using System.Collections.Generic;
using input2;

namespace ui6.windows {
	public sealed class ViewpointTreePresenter : BaseWindowPresenter<ViewpointTreeView> {

		public static ViewpointTreePresenter Instance => LSingleton<ViewpointTreePresenter>.Instance;
		private List<TriggerData> triggers;

		public ViewpointTreePresenter() : base(ViewpointTreeView.Instance) {
			triggers = view.Controller.InitHotkeys();
			view.Controller.OnFocused += CallOnInteracted;
		}

		public override void RefreshCanvasHack() {
			view.layoutElement.RefreshCanvasHack();
		}

		protected override void EnterClosedState() {
			base.EnterClosedState();
			Close();
		}
		protected override void EnterVisibleDeactivatedState() {
			base.EnterVisibleDeactivatedState();
			Close();
		}
		protected override void EnterVisibleActiveState() {
			base.EnterVisibleActiveState();
			Show();
		}

		private void Show() {
			view.SetVisible(true);
		}
		private void Close() {
			view.SetVisible(false);
		}

		/// <summary>
		/// The window's triggers get the input first, then the same input goes to the controller's
		/// navigation handling.
		/// </summary>
		protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData) {
			Strategy.Consume(inputData, triggers);
			view.Controller.NavigationController.Consume(inputData);
		}
		protected override void FillWindowSpecificHotkeys(Input2Log log) {
			log.Add("Viewpoints");
			TriggerData.Fill(log, triggers, true);
		}
	}
}
