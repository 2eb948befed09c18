/*
 * Unity component for the rooms panel that ties the window's layout element to a RoomsController.
 * Visibility changes go through SetVisible, which runs the will/did appear or disappear hooks
 * around flipping IsVisible. The hooks switch the scene's room display, reset the controller and
 * repaint. Repainting enables the canvas and asks the controller to refresh. Layout queries from
 * the window tree are answered by the serialized layoutElement.
 */
using aux;
using System;
using UnityEngine;
using ui6.windows;
using ui6.windows.tree;
using static ralveto.Project.Props5;

namespace ui6.windows {
	public sealed class RoomsWindowView : MonoBehaviour, IPanel3D_UI {
		
		public static RoomsWindowView Instance => Singleton<RoomsWindowView>.Instance;
		[NonSerialized] [Header("Common")] private Canvas canvas;
		[SerializeField] public Panel3D_UI_Simple layoutElement;
		[SerializeField] private RoomsController controller;
		public event Action<EntityID> OnShowProperties { add => controller.OnShowProperties += value; remove => controller.OnShowProperties -= value; }
		public event Action<EntityID> OnSelectAndExpandObjectTree { add => controller.OnSelectAndExpandObjectTree += value; remove => controller.OnSelectAndExpandObjectTree -= value; }
		public void HandleClick(EntityID entityId) { controller.HandleClick(entityId); }
		private void Awake() { }
		private void Start() {
			// The canvas is fetched in Start, or by Repaint if that runs first. Repaint touches
			// it only while the component is active and enabled.
			canvas = GetComponent<Canvas>();
		}
		public RoomsController Controller => controller;
		public void OnViewWillAppear() {
			// Runs before IsVisible turns true and restores the scene's room display from the flag
			// kept in the controller's model.
			RoomsInScene5.Instance.IsVisible = controller.Model.AreRoomsVisible;
		}
		public void OnViewDidAppear() {
			controller.ResetController();
			Repaint();
		}
		public void OnViewWillDisappear() {
		}
		public void OnViewDidDisappear() {
			// Rooms in the scene are hidden whenever the window goes away, whatever the model flag
			// says.
			RoomsInScene5.Instance.IsVisible = false;
			controller.ResetController();
			Repaint();
		}
		/// <summary>
		/// Skipped while the component is inactive. Otherwise the canvas is enabled to match
		/// IsVisible, and the controller is asked to refresh only while the view is visible.
		/// </summary>
		private void Repaint() {
			if(!isActiveAndEnabled) {
				return;
			}
			if (canvas == null) {
				canvas = GetComponent<Canvas>();
			}
			canvas.enabled = IsVisible;
			if(!IsVisible) {
				return;
			}
			RepaintElements();
		}

		private void RepaintElements() {
			controller.FireRefreshRequest();
		}

		public bool IsVisible { get; private set; }

		/// <summary>
		/// Passing the current value does nothing, so the hooks never run twice in a row. Going
		/// from false to true runs OnViewWillAppear, then sets IsVisible = true, then runs
		/// OnViewDidAppear, which resets the controller and repaints with the canvas enabled.
		/// </summary>
		public void SetVisible(bool value) {
			if (IsVisible == value) {
				return;
			}
			if (IsVisible) {
				OnViewWillDisappear();
			}
			else {
				OnViewWillAppear();
			}
			IsVisible = value;
			if (IsVisible) {
				OnViewDidAppear();
			}
			else {
				OnViewDidDisappear();
			}
		}

		public event Action OnExpand { add => layoutElement.OnExpand += value; remove => layoutElement.OnExpand -= value; }
		public event Action OnClose { add => layoutElement.OnClose += value; remove => layoutElement.OnClose -= value; }
		void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize) => layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
		void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag) => layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
		public WindowsNode Node { get; set; }
		public RectTransform RectTransform => layoutElement.rt;
		public RectTransform DragableArea => layoutElement.dragableArea;
		public Vector2 MinimumSize => layoutElement.minimumSize;
		public Vector2 PreferredSize => layoutElement.preferredSize;
		public string DevTitle => "RoomsWindow";
		public WindowId Id => WindowId.Rooms;
	}
}
