/*
 * Holds serialized references to the widgets of an iGUI panel: containers, a close button, toggle
 * buttons, a click-blocking area, a slider and its value-change action; it has no logic of its
 * own.
 */
using iGUI;
using UnityEngine;

public class GUIPosition3DIssue : MonoBehaviour
{
	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	public iGUIElement inspectorContainer;

	[SerializeField]
	public ui.common.Element closeButton;

	[SerializeField]
	public ui.common.ToggleButton2 setMarkerAtCameraPos;

	[SerializeField]
	public ui.common.Area screenBlockClicksArea;

	[SerializeField]
	public ui.FloatHorizontalSliderExtented slider;

	[SerializeField]
	public iGUIActionSliderValueChanged2 sliderStrokeUpdater;

	[SerializeField]
	public ui.common.ToggleButton visibleOnScreenshot;
}
