/*
 * Button wrapper that holds an integer state in an evented property, with eStates naming the usual
 * values. It exposes the button's click event and its interactable flag.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ui6
{
	[RequireComponent(typeof(Button))]
	public class MultiStateButton6 : MonoBehaviour {
		/// <summary>
		/// The state numbers under their callers' names: 0 normal, 1 selected (as SetState(selected ? 1 : 0)), 2 disabled.
		/// </summary>
		public static class eStates {
			public const int Normal = 0;
			public const int Selected = 1;
			public const int Disabled = 2;
		}

		[SerializeField] Button button;


		//-------------------------------------------
		//
		//-------------------------------------------

		public EventedProperty<int> stateProp { get; }

		public Button.ButtonClickedEvent OnClick {
		    get { return button.onClick; }
		}
				
		public int  State__;	// Hack for HotkeysControllerV5, DO NOT USE.



		//-------------------------------------------
		//  INIT
		//-------------------------------------------

		MultiStateButton6() {
		    // A get-only property can only be assigned here; it starts at 0, which is Normal.
		    stateProp = new EventedProperty<int>( 0 );
		}


		public void SetState( int state ) {
			// State__ is kept equal to stateProp.Value on every SetState call.
			stateProp.Value = state;
			State__         = state;
		}


		public void SetInteractable( bool isInteractable ) {
			button.interactable = isInteractable;
		}


		public Button GetAreaForHotKey() { return button; }
	}
}
