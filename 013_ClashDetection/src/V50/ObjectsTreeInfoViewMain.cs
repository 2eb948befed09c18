/*
 * Shows an info row's indent and a label with the total count, plus the selected count when any
 * items are selected. The width is measured once and cached until BeforeRelease, and the selection
 * border members do nothing.
 */
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace V50
{
	public class ObjectsTreeInfoViewMain : BaseView5
	{
		[SerializeField] RectTransform widthLayoutRect;
		[SerializeField] LayoutElement leftOffset;
		[SerializeField] Text label;

		float? lastPreferredWidth;

		public void Refresh(int offset, int total, int selected)
		{
			leftOffset.minWidth = offset;
			
			string txt;
			var txtNum1 = string.Format("<color=#616161>{0}</color>", total);
			// With 3 selected and a total of 10, the selected format receives 3, then the
			// delimiter, then 10; with 0 selected only the total format is used.
			if (selected > 0)
			{
				var txtNum2 = string.Format("<color=#616161>{0}</color>", selected);
				var txtDelimeter = "<color=#616161> | </color>";
				txt = string.Format(UserText.Selected_0_1_Total_2_Format, txtNum2, txtDelimeter, txtNum1);
			}
			else
			{
				txt = string.Format(UserText.Total_0_Format, txtNum1);
			}

			label.text = txt;
		}

		public override void BeforeRelease()
		{
			base.BeforeRelease();
			lastPreferredWidth = null;
		}

		public float GetPreferredWidth()
		{
			if (!lastPreferredWidth.HasValue)
			{
				lastPreferredWidth = LayoutUtility.GetPreferredWidth(widthLayoutRect);
			}
			return lastPreferredWidth.Value;
		}

		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}

		public bool HasSelectionBorders()
		{
			return false;
		}

		public void RefreshSelectionBorders(bool elementAboveHasBorderSelection)
		{
		}
	}
}
