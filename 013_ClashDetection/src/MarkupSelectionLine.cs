/*
 * Wraps one iGUI panel as a selection line. Placing it between two points is left to
 * iGUIHelper.SetLinePosition, and color and alpha are written onto the panel.
 */
using aux;
using iGUI;
using markup;
using UnityEngine;

public class MarkupSelectionLine : ISelectionLine, IRecyclable
{
	private iGUIPanel line;

	public MarkupSelectionLine(iGUIPanel line)
	{
		this.line = line;
	}

	public void SetPosition(Vector2 p1, Vector2 p2)
	{
		iGUIHelper.SetLinePosition(line, p1, p2);
	}

	public void SetSelectionColor(Color col)
	{
		line.color = col;
	}

	public void SetAlpha(float a)
	{
		line.color.a = a;
	}

	public void Recycle()
	{
		line.Recycle(true);
	}
}
