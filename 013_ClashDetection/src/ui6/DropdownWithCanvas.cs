/*
 * Dropdown that shows its content on a separate canvas, enabled only while expanded, with optional
 * expand, collapse and toggle buttons that each flip the state. The overrides keep those buttons
 * and the canvas in step with the base state, and they do not count clicks on the buttons as
 * outside clicks.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ui6
{
	public class DropdownWithCanvas : Dropdown {

		[Header("DropdownWithCanvas")]
		[SerializeField] Canvas     dropdownCanvas;

		[Header("DropdownWithCanvas - Optional control buttons")]
		[SerializeField] Button      expandBtn;
		[SerializeField] Button     collapseBtn;
		[SerializeField] ToggleButton6 toggleBtn;




		virtual protected void Awake() {
			if( expandBtn   != null )  { expandBtn  .onClick.AddListener(ToggleExpanded); }
			if( collapseBtn != null )  { collapseBtn.onClick.AddListener(ToggleExpanded); }
			if( toggleBtn   != null )  { toggleBtn.OnClick  .AddListener(ToggleExpanded); }

			// In forced VR mode the canvas's raycaster is swapped so the dropdown can take VR
			// pointer input.
			if( VRManager.VRForced ) {
				VR_UI5Transform.Instance.ChangeCanvasRaycasterToVR( dropdownCanvas );
			}
		}



		public override bool Expanded {
			get { return base.Expanded;  }
			set {
				// The base setter raises OnExpandedChanged before the canvas is enabled or
				// disabled below, so handlers still see the previous canvas state.
				base.Expanded  = value;
				dropdownCanvas.enabled = Expanded;
				dropdownCanvas.gameObject.HackRefreshCanvasPixelPerfect();

				if( toggleBtn != null) {
					toggleBtn.SetState( Expanded );
				}
			}
		}



		public override bool Interactable {
			set {
				if( expandBtn   != null )  { expandBtn  .interactable = value; }
				if( collapseBtn != null )  { collapseBtn.interactable = value; }
				if( toggleBtn   != null )  { toggleBtn.SetInteractable( value ); }

				// This runs after the buttons are updated. When an expanded dropdown is disabled,
				// the base sets Expanded to false, which goes through the override above and hides
				// the canvas.
				base.Interactable = value;
			}
		}



		void ToggleExpanded() {
			Expanded = ! Expanded;
		}


		protected override bool IsExternalClick {
			get {
	        	// A click on any assigned control button is left to that button's own handler and
	        	// does not also schedule the delayed fold.
	        	if( ! base.IsExternalClick ) { return false; }

				if( expandBtn   != null )  { 
					if( RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)expandBtn  .transform, Input.mousePosition) ) { return false; }
				}

				if( collapseBtn != null )  { 
					if( RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)collapseBtn.transform, Input.mousePosition) ) { return false; }
				}

				if( toggleBtn   != null )  { 
					if( RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)toggleBtn  .transform, Input.mousePosition) ) { return false; }
				}

				return true;
			}
		}
	}
}
