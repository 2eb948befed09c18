using UnityEngine;

public class InputmodeSelector : MonoBehaviour {

	public bool debugMouse;

	public GameObject[] controllers;


	void Awake(){
		// Debug Mouse is a boolean property on this Gameobject.
		// Set true, when use the fake running on MacOS, etc.

		// so that the Mouse is recognized as TouchInput
		if(TouchInput.TouchablePlatform || debugMouse){
			// With no controllers listed, this object is switched off, while the touch input
			// instance is still created.
			if(controllers != null && controllers.Length > 0)
			{
				foreach(var controller in controllers)
				{
					controller.SetActive(true);
				}
			}
			else
			{
				gameObject.SetActive(false);
			}
			TouchInput.CreateInstance();
		}
		// On desktop platforms the input system is also created, alongside touch input when that
		// is enabled.
		if(Application.platform != RuntimePlatform.IPhonePlayer &&
		    Application.platform != RuntimePlatform.Android)
		{
			InputSystem.CreateInstance ();
		}
	}
}
