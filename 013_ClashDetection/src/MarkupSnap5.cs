/*
 * The Unity UI snap marker wraps an Image and caches its RectTransform, so SetPosition only sets
 * anchoredPosition; Recycle calls Recycle on the Image.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;
using UnityEngine.UI;

public class MarkupSnap5 : ISnap, IRecyclable
{
	private Image snap;

	private RectTransform snapTransform;

	public MarkupSnap5(Image snap)
	{
		this.snap = snap;
		snapTransform = snap.rectTransform;
	}

	public void SetPosition(Vector2 p1)
	{
		snapTransform.anchoredPosition = p1;
	}

	public void Recycle()
	{
		snap.Recycle(true);
	}
}
