/*
 * Unity component for the viewpoint tree panel that wraps a serialized tree controller and a
 * layout element. SetVisible runs the appear and disappear hooks around changing IsVisible. The
 * did-hooks reset the controller and call Refresh, which syncs the canvas with IsVisible and asks
 * the controller to refresh only when the panel is shown.
 */
using aux;
using System;
using UnityEngine;
using ui6.windows;
using ui6.windows.tree;

namespace ui6.windows {
	public sealed class ViewpointTreeView : MonoBehaviour, IPanel3D_UI {
		
		public static ViewpointTreeView Instance => Singleton<ViewpointTreeView>.Instance;
		[NonSerialized] [Header("Common")] private Canvas canvas;
		[SerializeField] public Panel3D_UI_Simple layoutElement;
		[SerializeField] private TreeController controller;

		private void Awake() { }

		private void Start() {
			canvas = GetComponent<Canvas>();
		}

		/// <summary>
		/// The serialized field has the base type TreeController, so the `as` cast yields null when
		/// the assigned controller is not a ViewpointsTreeController.
		/// </summary>
		public ViewpointsTreeController Controller => controller as ViewpointsTreeController;

		public void OnViewWillAppear() {
		}
		public void OnViewDidAppear() {
			controller.ResetController();
			Refresh();
		}
		public void OnViewWillDisappear() {
		}
		public void OnViewDidDisappear() {
			controller.ResetController();
			Refresh();
		}
		/// <summary>
		/// Does nothing while the component is inactive; the canvas is fetched here if Start has
		/// not run yet.
		/// </summary>
		private void Refresh() {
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
			RefreshElements();
		}
		private void RefreshElements() {
			controller.FireRefreshRequest();
		}

		public bool IsVisible { get; private set; }
		/// <summary>
		/// An equal value returns at once; otherwise the will-hook runs before IsVisible changes
		/// and the did-hook runs after it.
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
		public WindowId Id => WindowId.Viewpoints;
		public event Action OnExpand { add => layoutElement.OnExpand += value; remove => layoutElement.OnExpand -= value; }
		public event Action OnClose { add => layoutElement.OnClose += value; remove => layoutElement.OnClose -= value; }
		void IPanel3D_UI.HandleNodeSizeChanged(Vector2 nodeEstimateSize) => layoutElement.HandleNodeSizeChanged(nodeEstimateSize);
		void IPanel3D_UI.ShowAffectedByDrag(bool willBeCollapsedByDrag) => layoutElement.ShowAffectedByDrag(willBeCollapsedByDrag);
		public WindowsNode Node { get; set; }
		public RectTransform RectTransform => layoutElement.rt;
		public RectTransform DragableArea => layoutElement.dragableArea;
		public Vector2 MinimumSize => layoutElement.minimumSize;
		public Vector2 PreferredSize => layoutElement.preferredSize;
		public string DevTitle => "Viewpoints";
	}
}
