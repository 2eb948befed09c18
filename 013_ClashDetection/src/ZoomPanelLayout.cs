/*
 * Places the zoom-in and zoom-out buttons symmetrically on either side of the fit element inside
 * the container. Update polls both widths and relays out only when one of them changes.
 */
using iGUI;
using ui.common;
using UnityEngine;

[ExecuteInEditMode]
public class ZoomPanelLayout : MonoBehaviour
{
	[HideInInspector][SerializeField]
	private iGUIElement contaner;

	public Element zoomIn;
	public Element fit;
	public Element zoomOut;

	void Awake()
	{
		contaner = GetComponent<iGUIElement>();
	}

	private float lastSelfWidth, lastFitWidth;
	private void Update()
	{
		if (fit.rect.width != lastFitWidth || lastSelfWidth != contaner.rect.width)
		{
			lastFitWidth = fit.rect.width;
			lastSelfWidth = contaner.rect.width;

			Refresh();
		}
	}

	private void Refresh()
	{
		float myWidth = contaner.rect.width;
		float fitWidth = fit.rect.width;
		float fieldWidth = 9;
		// For example, container 300 and fit 100 give (200)/2 - 48 - 9 = 43, so zoomIn sits at 43
		// and zoomOut at 300 - 43 - 48 = 209.
		float offsetX = (myWidth - fitWidth) / 2 - 48 - fieldWidth;
		// Container 150 and fit 100 give -32, which is clamped up to 2.
		if (offsetX < 2)
		{
			offsetX = 2;
		}
		zoomIn.setX(offsetX);
		zoomOut.setX(myWidth - offsetX - 48);
	}
}
