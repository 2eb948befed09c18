using System;
using System.Collections;
using UnityEngine;


namespace ui6
{
	/// <summary>Abstract click-outside behavior. <br/>
	///NOTE: click outside check will work only if mouse was pressed on the Unity canvas. 
	///Clicks on external (like iGUI) controls will not be detected. Use <see cref="DropdownWithCanvas"/> instead.</summary>
	public abstract class Dropdown : MonoBehaviour {

		[Header("Dropdown")]
		[SerializeField] RectTransform clickArea;

		bool _expanded;

		public event Action OnExpandedChanged;






	    //-------------------------------------------
	    //  States
	    //-------------------------------------------

		public virtual bool Expanded {
			get { return _expanded; }
			set {
				// Setting the current value again raises no event.
				if( _expanded == value ) { return; }
				_expanded = value;

				OnExpandedChanged?.Invoke();
			}
		}

		public virtual bool Interactable {
			// Disabling collapses an open dropdown. Enabling changes nothing here.
			set { if( (!value) && (_expanded) ) { Expanded = false; } }
		}




	    //-------------------------------------------
	    //  Autoclose on blur
	    //-------------------------------------------

		void LateUpdate() {
			// A new fold coroutine starts on each frame the check holds. The fold itself lands 0.1
			// s later.
			if( IsExternalClick ) {
				StartCoroutine( FoldWithDelay () );
			}
		}


	    virtual protected bool IsExternalClick {
	        get {
	        	// A collapsed dropdown never treats a click as external.
	        	if( ! _expanded )  { return false; }
				if( ! ( Input.GetMouseButtonDown( 0 ) || Input.GetMouseButtonDown( 1 ) ) || Input.GetMouseButtonDown( 2 ) ) { return false; }
				// Presses inside clickArea keep the dropdown open.
				if( RectTransformUtility.RectangleContainsScreenPoint (clickArea, Input.mousePosition) ) { return false; }

				return true;
	        }
	    }


		IEnumerator FoldWithDelay() {
		    yield return new WaitForSeconds(0.1f); // HORRIBLE-BUT-WORKS HACK 
		    Expanded = false;
		}
	}
}
