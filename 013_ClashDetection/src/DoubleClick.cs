/*
 * Detects a double click of the left mouse button by stepping a hand-driven enumerator once per
 * frame, rather than through StartCoroutine. When a second press comes within 0.35 seconds and 40
 * pixels of the first (40 squared is 1600), it raises onDoubleClick with the first click's screen
 * position, unless the press lands on a visible block container.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;

public class DoubleClick : MonoBehaviour {

	[SerializeField]
	private List<iGUIElement> blockContainers;

	public Action<Vector2> onDoubleClick;

	IEnumerator edoubleClick;

	void Awake () {
		edoubleClick = DoubleClickEnum ();
	}

	void Update () {
		edoubleClick.MoveNext ();
	}

	IEnumerator DoubleClickEnum() {
		
		const float doubleClickThresholdDistanceSqr = 1600;
		const float doubleClickInterval = 0.35f;
		
		Vector3 doubleClickOrigin = Vector3.zero;
		float firstClickTime = 0;
		
		while (true)
		{
			if (Input.GetMouseButtonDown(0))
			{
				if (Time.time - firstClickTime > doubleClickInterval) {
					doubleClickOrigin = UnityHelpers.screenMousePosition;
					firstClickTime = Time.time;
				}
                else {
					// Zeroing the start time makes the next press open a new pair instead of
					// pairing with this second press.
					firstClickTime = 0;
					if ((UnityHelpers.screenMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr) {
						var mouse = Screen2Gui(UnityHelpers.screenMousePosition);

						if(!blockContainers.Exists(c=>
							c != null &&
							iGUIHelper.IsVisible(c)&&
							c.getAbsoluteRect().Contains(mouse))
						&& onDoubleClick!=null) {

							onDoubleClick(doubleClickOrigin);
						}
					}
				}
			}
			yield return null;
		}
	}


	Vector2 Screen2Gui(Vector3 mousePos) {
		var res = (Vector2)mousePos;
		res.y = Screen.height - res.y;
		return res;
	}
}
