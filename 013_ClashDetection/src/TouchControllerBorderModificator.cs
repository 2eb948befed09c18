/*
 * Applies one set of camera-area margins to both the move and rotation touch controllers, so their
 * touch rectangles shrink together.
 */
using UnityEngine;

public class TouchControllerBorderModificator : MonoBehaviour {
    [SerializeField]
    private TouchController rotationController;

    [SerializeField]
    private TouchController moveController;

    public void ToggleBorderShift(bool shift)
    {
	}


	public void SetCameraAreaMargins(RectOffsetStruct currentMargins)
	{
		moveController.SetAbsoluteAreaMargins(currentMargins);
		rotationController.SetAbsoluteAreaMargins(currentMargins);
	}
}
