/*
 * While the container is visible and its width has changed, gives each of two title buttons half
 * of the remaining width as its maximum.
 */
using iGUI;
using ui.common;
using UnityEngine;

internal class HistoryButtonsWidthChanger : MonoBehaviour
{
	[SerializeField]
	private TitleWidthChanger Button1;

	[SerializeField]
	private TitleWidthChanger Button2;

	[SerializeField]
	private iGUIContainer container;

	private float lastWidth;

	public void Update()
	{
		if (iGUIHelper.IsVisible(this.container) && this.container.rect.width != this.lastWidth)
		{
			this.lastWidth = this.container.rect.width;
			// E.g. a width of 316 gives (316 - 16) * 0.5 = 150 for each button.
			float maxWidth = (this.lastWidth - 16f) * 0.5f;
			this.Button1.SetMaxWidth(maxWidth);
			this.Button2.SetMaxWidth(maxWidth);
		}
	}
}
