using UnityEngine;
using UnityEngine.UI;


namespace ui6
{
	[RequireComponent(typeof(Button))]
	public class MultiStateButton6 : MonoBehaviour {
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
		    // State starts at 0. It is created in the constructor, so it exists before Awake.
		    stateProp = new EventedProperty<int>( 0 );
		}


		public void SetState( int state ) {
			stateProp.Value = state;
			// Both are set together so that stateProp and State__ stay equal.
			State__         = state;
		}


		public void SetInteractable( bool isInteractable ) {
			button.interactable = isInteractable;
		}


		public Button GetAreaForHotKey() { return button; }
	}
}
