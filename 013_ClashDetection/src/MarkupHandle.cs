/*
 * A selection handle drawn with iGUI. Selecting it sets the fill panel's background to
 * fillSelected, and deselecting sets it to white. Position is read from and written to the
 * container element.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;

public class MarkupHandle : MonoBehaviour, ISelectionHandle, IRecyclable
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private Color fillSelected;

	[SerializeField]
	private iGUIPanel fill;

	public void ToggleSelection(bool selected)
	{
		fill.backgroundColor = (selected ? fillSelected : Color.white);
	}

	public void SetPosition(Vector2 pos)
	{
		container.setPosition(pos);
	}

	public Vector2 getPosition()
	{
		return container.positionAndSize.position;
	}

	public void Recycle()
	{
		this.Recycle(true);
	}
}
