/*
 * Turns each single-touch move into a RotationAxesChange event: the pixel delta times the
 * mappings, divided by the larger ui3 screen side, so a 10-pixel horizontal drag at 180 on a
 * 1024-wide screen gives about 1.76.
 */
using UnityEngine;
using aux;



[RequireComponent(typeof(TouchController))]
public class RotationController : MonoBehaviour
{
	TouchController touchController;
	public float horizontalMapping = 180.0f;
	public float verticalMapping = 90.0f;

	void Awake()
	{
		touchController = GetComponent<TouchController>();
		touchController.MovedTouch += OnMovedTouch;
	}
	
	void OnMovedTouch(TouchInput.Touch touch)
	{
		if (!enabled) { return; }
		if (UIHelper.IsAnyElementFocusedOrHovered) { return; }

		Vector2 rotationSpeed = new Vector2(touch.deltaPosition.x * horizontalMapping, touch.deltaPosition.y * verticalMapping);

		float maxScreenSizeDimension = Mathf.Max(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);

		Events.CallSync(new RotationAxesChange() {stateAxes = rotationSpeed / maxScreenSizeDimension});
	}

}
