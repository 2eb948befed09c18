/*
 * In edit mode as well as play mode, ticking the serialized flag triggers one pass that strips
 * iGUIEnableCompletedAction and iGUIDisableCompletedAction components from every descendant, but
 * not from this object itself.
 */
using UnityEngine;
using iGUI;

[ExecuteInEditMode]
public class DeleteLeftOverIGUIScripts : MonoBehaviour {

	[SerializeField]
	private bool run = false;
	void Update () {
		if (run) {
			// Cleared before the pass so each tick of the flag runs it only once.
			run = false;
			TraverseHierarchy (transform);
		}
	}
	void TraverseHierarchy(Transform t){
		foreach(Transform child in t.transform){
			DeleteLeftoverScripts (child);
			TraverseHierarchy (child);
		}
	}
	void DeleteLeftoverScripts(Transform t){
		iGUIEnableCompletedAction actionEnable = t.gameObject.GetComponent<iGUIEnableCompletedAction> ();
		if (actionEnable != null) {
			DestroyImmediate (actionEnable);
		}
		iGUIDisableCompletedAction actionDisable = t.gameObject.GetComponent<iGUIDisableCompletedAction> ();
		if (actionDisable != null) {
			DestroyImmediate (actionDisable);
		}
	}

}
