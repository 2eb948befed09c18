/*
 * Colors a 2D stamp marker and sets its text. When the marker is selected, the selection
 * background shows and the status fill, stroke and text all turn white. Otherwise the status fill
 * takes statusColor, and the stroke and text take stampColor.
 */
using aux;
using issue;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using Color = UnityEngine.Color;

public class Stamp2D : Issue2DBase, ISheetBubble
{
	[SerializeField] private Image selectBg;
	[SerializeField] private Image strokeBg;
	[SerializeField] private Image statusBg;
	[SerializeField] private Text text;

	public void Refresh(Color statusColor, bool isSelected, Color stampColor)
	{
		selectBg.enabled = isSelected;
		Color stampColorInternal = stampColor;
		Color stampColorExternal = stampColor;
		if (isSelected) {
			stampColorInternal = Color.white;
			stampColorExternal = Color.white;
			statusColor = Color.white;
		}
		statusBg.color = statusColor;
		strokeBg.color = stampColorInternal;
		text.color = stampColorExternal;
	}
	public void SetText(string AB)
	{
		text.text = AB;
	}
}
