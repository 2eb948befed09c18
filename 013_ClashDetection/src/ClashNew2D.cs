/*
 * Colors a sheet bubble icon: fixed blue while selected, otherwise the given status color.
 */
using UnityEngine;
using UnityEngine.UI;

public class ClashNew2D : Issue2DBase, ISheetBubble {
	[SerializeField] private Image icon;
	
	public void Refresh(Color statusColor, bool isSelected) {
		if (isSelected) {
			icon.color = ColorsDef.base_blue;
			return;
		}
		
		icon.color = statusColor;
	}
}
