/*
 * Wraps one iGUI panel as a snap marker, moving it with setPosition and recycling the panel
 * itself.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;

public class MarkupSnap : ISnap, IRecyclable
{
	private iGUIPanel snap;

	public MarkupSnap(iGUIPanel snap)
	{
		this.snap = snap;
	}

	public void SetPosition(Vector2 p1)
	{
		snap.setPosition(p1);
	}

	public void Recycle()
	{
		snap.Recycle(true);
	}
}
