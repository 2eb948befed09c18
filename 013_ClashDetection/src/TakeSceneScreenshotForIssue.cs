/*
 * Holds the screenshot overlay's container, its cancel and capture buttons, and its visibility
 * toggle. Visible reads and writes the container's enabled flag.
 */
using UnityEngine;
using iGUI;
using ui.common;

public class TakeSceneScreenshotForIssue : MonoBehaviour
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	public Element cancelButton;
	[SerializeField]
	public Element takeScreenshotButton;

	[SerializeField]
	public iGUIElement visibleOnScreenshotContainer;
	[SerializeField]
	public ToggleButton visibleOnScreenshot;

	[SerializeField]
	private Area screenBlockClicksArea;

	//=========================

	public bool Visible
	{
		get
		{
			return this.container.enabled;
		}
		set
		{
			this.container.enabled = value;
		}
	}

	void Awake()
	{
		// Gives the blocking area an empty click handler, so a click on it does nothing in this
		// class.
		screenBlockClicksArea.clickCallback += delegate() {};
	}


}
