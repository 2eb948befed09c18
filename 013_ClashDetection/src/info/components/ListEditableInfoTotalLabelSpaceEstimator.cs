/*
 * Gives a fixed estimate: the width minus a configured external width, with a configured maximum
 * height. For example, 400 with 120 fixed and maxHeight 40 gives (280, 40); widths below the fixed
 * part give a negative x.
 */
using UnityEngine;
using UnityEngine.UI;

namespace info.components
{
	public class ListEditableInfoTotalLabelSpaceEstimator : LayoutFreeSpaceEstimator
	{
		[SerializeField]  private int fixedExternalLayoutWidth = 0;
		[SerializeField]  private int maxHeight = 0;

		public override Vector2 GetEstimateFreeSpace(float totalAvailableWidth) 
		{
			return new Vector2(totalAvailableWidth - fixedExternalLayoutWidth, maxHeight);
		}
	}
}
