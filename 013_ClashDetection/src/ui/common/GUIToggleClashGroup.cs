/*
 * Clickable header for a group of clashes. Awake forwards clicks on its area as clickCallback.
 * SetState shows the up or down arrow according to the open state, writes the clash count, sets
 * the top margin for stamp or non-stamp groups, and paints the count, both arrows and the group
 * icon in one colour.
 */
namespace ui.common
{
	using System;
	using UnityEngine;
	using iGUI;
	using ui;

	public class GUIToggleClashGroup : MonoBehaviour
	{
		[SerializeField] Element container;
		[SerializeField] Element area;
		[SerializeField] Element clashGroupIcon;
		[SerializeField] Element arrowUp;
		[SerializeField] Element countLbl;
		[SerializeField] Element arrowDown;

		[SerializeField] StyleController clashGroupIconStyle;
		[SerializeField] StyleController arrowUpStyle;
		[SerializeField] StyleController countLblStyle;
		[SerializeField] StyleController arrowDownStyle;

		public event Action clickCallback;

		/// <summary>
		/// Write-only: it enables or disables the container, and there is no getter to read the
		/// state back.
		/// </summary>
		public bool IsVisible
		{
			set { container.setEnabled(value); }
		}

		void Awake()
		{
			area.clickCallback += Area_clickCallback;
		}

		void Area_clickCallback()
		{
			if (clickCallback != null)
				clickCallback.Invoke();
		}

		public void SetState(bool opened, Color color, int clashes, bool isStamp)
		{
			arrowUp.setEnabled(opened);
			arrowDown.setEnabled(!opened);

			countLbl.label.text = clashes.ToString();
			// The colour goes both into the label's style data, which is then reapplied, and into
			// labelColor directly.
			countLblStyle.styleData.normal.text = color;
			countLblStyle.RefreshStyle();
			countLbl.labelColor = color;

			// Non-stamp groups get a top margin of 26 and stamp groups 18; the bottom margin is 6
			// in both cases.
			if (!isStamp)
				container.setMargin(new RectOffset(0, 0, 26, 6));
			else
				container.setMargin(new RectOffset(0, 0, 18, 6));

			RefreshStyle(arrowUpStyle, arrowUp, color);
			RefreshStyle(arrowDownStyle, arrowDown, color);
			RefreshStyle(clashGroupIconStyle, clashGroupIcon, color);
		}

		/// <summary>
		/// Writes the colour as the style's background and reapplies the style, then sets it on the
		/// element directly, so the style controller and the element show the same colour.
		/// </summary>
		void RefreshStyle(StyleController cstyle, Element elem, Color color)
		{
			cstyle.styleData.normal.background = color;
			cstyle.RefreshStyle();
			elem.backgroundColor = color;
		}
	}
}
