/*
 * Holds the serialized references to the scene screen's toolbars, preview, appearance toggles,
 * edit and zoom buttons; SceneIssueTrackerMode reaches them through its context's view.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.screens {

	// keeps all scene-related layout, controller is being created by application.logic.Context
	public class SceneScreen : ui.common.Screen {
		[SerializeField] public iGUIElement markupIssueTrackerToolbar;
		[SerializeField] public iGUIElement sceneIssueTrackerToolbar;
		[SerializeField] public MarkerSnapshotPreview markerLargePreview;
		[SerializeField] public MarkerFullscreenToolbar fullscreenToolbar;

		[SerializeField] public Element chooseAppearanceTemplate;
		[SerializeField] public ToggleButton useCurrentAppearance;
		[SerializeField] public ToggleButton useIssueAppearance;

		[SerializeField] public Element editSectionCube;
		[SerializeField] public Element edit3D;
		[SerializeField] public Element editMarkup;
		
		[SerializeField] public Element zoomIn;
		[SerializeField] public Element fitToScreen;
		[SerializeField] public Element zoomOut;
		[SerializeField] public GUIGesturesHandler guiGestureBlocker;

		/// <summary>
		/// Raised from Unity's per-frame Update while the component runs.
		/// </summary>
		public event Action OnUpdate;

		#region mono
        private void Update() {
			if(OnUpdate != null)
				OnUpdate();
        }
		#endregion

		/// <summary>
		/// Always true for this screen.
		/// </summary>
		protected override bool HideInOriginalState {
			get { return true; }
		}
	}
}
