/*
 * Lets the window system show, hide and route hotkeys for the rooms panel by driving the singleton
 * RoomsWindowView. Window-state changes become changes to the view's visibility. The two entity
 * events are passed straight to the view's own events. Hotkey input and the hotkey log both go
 * through the triggers list.
 */
using aux;
using System;
using System.Collections.Generic;
using input2;
using ui6.windows;
using static ralveto.Project.Props5;

namespace ui6.windows {
	public sealed class RoomsWindowPresenter : BaseWindowPresenter<RoomsWindowView> {

		public static RoomsWindowPresenter Instance => LSingleton<RoomsWindowPresenter>.Instance;
		private List<TriggerData> triggers;

		/// <summary>
		/// Handlers are stored on the view's event, which hands them on to the view's controller,
		/// so adding and removing pass straight through this presenter.
		/// </summary>
		public event Action<EntityID> OnShowProperties {
			add => view.OnShowProperties += value;
			remove => view.OnShowProperties -= value;
		}

		public event Action<EntityID> OnSelectAndExpandObjectTree {
			add => view.OnSelectAndExpandObjectTree += value;
			remove => view.OnSelectAndExpandObjectTree -= value;
		}

		public void HandleClick(EntityID entityID) {
			view.HandleClick(entityID);
		}

		public RoomsWindowPresenter() : base(RoomsWindowView.Instance) {
		}

		public override void RefreshCanvasHack() {
			view.layoutElement.RefreshCanvasHack();
		}

		/// <summary>
		/// The closed state and the visible-but-inactive state both hide the view; only the active
		/// state shows it.
		/// </summary>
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

		protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData) {
			Strategy.Consume(inputData, triggers);
		}
		protected override void FillWindowSpecificHotkeys(Input2Log log) {
			log.Add("Room window");
			TriggerData.Fill(log, triggers, true);
		}

		private void InitHotkeys() {
			triggers = new List<TriggerData>();
		}

	}
}
