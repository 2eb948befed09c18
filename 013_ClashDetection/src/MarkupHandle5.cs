/*
 * The same selection handle contract built on Unity UI. Selection tints the fill Image with
 * fillSelected or white. Position is the container's anchoredPosition, so getPosition returns what
 * SetPosition last stored.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;
using UnityEngine.UI;

public class MarkupHandle5 : MonoBehaviour, ISelectionHandle, IRecyclable
{
	[SerializeField]
	private RectTransform container;

	[SerializeField]
	private Color fillSelected;

	[SerializeField]
	private Image fill;

	public void ToggleSelection(bool selected)
	{
		fill.color = (selected ? fillSelected : Color.white);
	}

	public void SetPosition(Vector2 pos)
	{
		container.anchoredPosition = pos;
	}

	public Vector2 getPosition()
	{
		return container.anchoredPosition;
	}

	public void Recycle()
	{
		this.Recycle(true);
	}
}
