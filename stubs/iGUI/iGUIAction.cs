// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): actions run by element events.
using UnityEngine;

namespace iGUI
{
	public class iGUIAction : MonoBehaviour
	{
		/// <summary>The element whose event list holds this action.</summary>
		[System.NonSerialized]
		public iGUIElement owner;

		public virtual void act(iGUIElement caller)
		{
		}

		public void startActRoutine(iGUIElement caller)
		{
			act(caller);
		}
	}

	/// <summary>Enables the element it sits on when run.</summary>
	public class iGUIEnableCompletedAction : iGUIAction
	{
		public override void act(iGUIElement caller)
		{
			var element = GetComponent<iGUIElement>();
			if (element != null)
				element.setEnabled(true);
		}
	}

	/// <summary>Disables the element it sits on when run.</summary>
	public class iGUIDisableCompletedAction : iGUIAction
	{
		public override void act(iGUIElement caller)
		{
			var element = GetComponent<iGUIElement>();
			if (element != null)
				element.setEnabled(false);
		}
	}
}
