/*
 * Draws a selection line with a Unity UI Image by putting its rect at the start point, stretching
 * its width to the segment length and rotating it to the segment's angle.
 */
using System;
using aux;
using iGUI;
using markup;
using UnityEngine;
using UnityEngine.UI;

public class MarkupSelectionLine5 : ISelectionLine, IRecyclable
{
	private Image line;

	private RectTransform lineTransform;

	public MarkupSelectionLine5(Image line)
	{
		this.line = line;
		lineTransform = line.rectTransform;
	}

	/// <summary>
	/// For start (0,0) and end (0,10) the width becomes 10 and the rotation 90 degrees; equal
	/// points still give width 2.
	/// </summary>
	public void SetPosition(Vector2 start, Vector2 end)
	{
		Vector2 vector = end - start;
		lineTransform.anchoredPosition = start;
		Vector2 sizeDelta = lineTransform.sizeDelta;
		sizeDelta.x = Math.Max(vector.magnitude, 2f);
		lineTransform.sizeDelta = sizeDelta;
		// Atan2 returns radians; multiplying by 57.29578 turns them into degrees for Euler.
		lineTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vector.y, vector.x) * 57.29578f);
	}

	public void SetSelectionColor(Color col)
	{
		line.color = col;
	}

	/// <summary>
	/// Color is a struct, so it is copied, edited and assigned back for the new alpha to reach the
	/// Image.
	/// </summary>
	public void SetAlpha(float a)
	{
		Color color = line.color;
		color.a = a;
		line.color = color;
	}

	public void Recycle()
	{
		line.Recycle(true);
	}
}
