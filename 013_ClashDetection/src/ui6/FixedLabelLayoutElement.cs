/*
 * Reports a Text label's preferred size as this object's fixed layout size. Min and preferred
 * width or height equal the label's preferred value when that axis is fixed, flexible size is
 * always zero, and the calculate methods do nothing because values are read live.
 */
using UnityEngine;
using UnityEngine.UI;


namespace ui6 {
	/// <summary> Layout element telling the LayoutGroup that its width/height is constant. </summary>
	public class FixedLabelLayoutElement : MonoBehaviour, ILayoutElement {
		[SerializeField] private Text label;

		[SerializeField] private int   _layoutPriority = 1;
		[SerializeField] private bool fixWidth;
		[SerializeField] private bool fixHeight;

		// Implement the ILayoutElement interface
		public float minWidth            => fixWidth ? label?.preferredWidth ?? -1 : -1;
		/// <summary>
		/// Without fixWidth, or with no label, -1 tells the layout system to take this value from
		/// other layout elements.
		/// </summary>
		public float preferredWidth      => fixWidth ? label?.preferredWidth ?? -1 : -1;
		public float flexibleWidth       => 0;
		                                   			
		public float minHeight           => fixHeight ? label?.preferredHeight ?? -1 : -1;
		public float preferredHeight     => fixHeight ? label?.preferredHeight ?? -1 : -1;
		public float flexibleHeight      => 0;
		                                    
		public int   layoutPriority      => _layoutPriority;


		public void CalculateLayoutInputHorizontal() {}
		public void CalculateLayoutInputVertical() {}
	}
}
