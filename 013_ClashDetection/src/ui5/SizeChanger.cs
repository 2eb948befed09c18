/*
 * Passes a width and a height chosen by device type to subclasses through ChandeWidth and
 * ChandeHeight.
 */
using UnityEngine;

namespace ui5
{
	
	public abstract class SizeChanger : DataChanger
    {
        [Header("Constants")]
		[SerializeField] private float standalongHeight = 24f;
		[SerializeField] private float tabletHeight = 30f;

		[Space]
		[SerializeField] private float standalongWidth = 24f;
		[SerializeField] private float tabletWidth = 30f;
		
		protected abstract void ChandeWidth(float value);
		protected abstract void ChandeHeight(float value);
		
		/// <summary>
		/// A zero setting skips that dimension, so a subclass can change only one of them. For
		/// example, tabletWidth 0 with tabletHeight 30 changes just the height on tablets.
		/// </summary>
		protected override void ChangeData(bool isTabletDevice)
		{
			float width = isTabletDevice ? tabletWidth : standalongWidth;
			if (!Mathf.Approximately(width, 0f))
				ChandeWidth(width);
			
			float height = isTabletDevice ? tabletHeight : standalongHeight;
			if (!Mathf.Approximately(height, 0f))
				ChandeHeight(height);
		}
    }
}
