/*
 * Estimates the space left for the collapsed value text when it sits in one row with the title,
 * count, icon, expand toggle, edit button and warning. It starts from the total width and a
 * default row height, then subtracts the padding and spacing of the nested horizontal layout
 * groups, the measured widths of the title and count labels, and the preferred widths of the side
 * elements. The result's x is the remaining width and y is the row height minus vertical paddings.
 */
using UnityEngine;
using UnityEngine.UI;

namespace info.components
{
	public class ListEditableInfoInlineTotalLabelSpaceEstimator : LayoutFreeSpaceEstimator
    {
        /// <summary>
        /// Row height used as the starting y value. The value text is compared against this height
        /// after the vertical paddings are removed.
        /// </summary>
        [SerializeField]  private float  mainRowDefaultHeight = 24f;
        
        [Header("Main row")]
        [SerializeField]  private HorizontalLayoutGroup mainRowLayout = null;
        
        [Header("Main row - Title area")]
        [SerializeField]  private HorizontalLayoutGroup titleAreaWidthLayout = null;
        [SerializeField]  private LayoutElement         titleAreaHeightLayout = null;
        [SerializeField]  private ZText titleLabel = null;
        [SerializeField]  private ZText countLabel = null;
        
        [Header("Main row - Flex content")]
        [SerializeField]  private HorizontalLayoutGroup flexContentLayout = null;
        
        [Header("Main row - Flex content - Main area")]
        [SerializeField]  private HorizontalLayoutGroup mainAreaLayout      = null;
        [SerializeField]  private LayoutElement         isTotallyInheritedIconLayout = null;
        [SerializeField]  private LayoutElement         expandedToggleLayout = null;
        
        [Header("Main row - Flex content - Right area")]
        [SerializeField]  private HorizontalLayoutGroup rightAreaLayout     = null;
        [SerializeField]  private LayoutElement         editBtnLayout       = null;
        [SerializeField]  private LayoutElement         warningLayout       = null;
        
        private UnityEngine.TextGenerator labelSizeCheckerTextGen;

        public override Vector2 GetEstimateFreeSpace(float totalAvailableWidth)
        {
            var mainRowSizeDelta = new Vector2(totalAvailableWidth, mainRowDefaultHeight);
            
            // Each delta is horizontal padding plus one spacing gap in x and vertical padding in
            // y, i.e. one gap between the group's two children.
            var staticInternalLayoutSizeDelta = new Vector2(mainRowLayout.padding.horizontal + mainRowLayout.spacing, mainRowLayout.padding.vertical);
            var flexContentInternalLayoutSizeDelta = new Vector2(flexContentLayout.padding.horizontal + flexContentLayout.spacing, flexContentLayout.padding.vertical);
        
            float totalPrimaryInternalLayout = titleAreaWidthLayout.padding.horizontal + titleAreaWidthLayout.spacing;
        
            // Labels are measured against the whole row width minus the title area's own padding,
            // so a long title is not wrapped early and its full width is subtracted.
            var titleLabelSize = new Vector2(mainRowSizeDelta.x - totalPrimaryInternalLayout, titleAreaHeightLayout.preferredHeight);
            float titleWidth = GetEstimateWidth(titleLabel, titleLabelSize);
            totalPrimaryInternalLayout += titleWidth;
            float countWidth = GetEstimateWidth(countLabel, titleLabelSize);
            totalPrimaryInternalLayout += countWidth;
        
            // The toggle's width is counted whether or not the toggle is currently shown, so the
            // estimate assumes its space is taken.
            float totalPrimaryInternalLayoutRight = mainAreaLayout.padding.horizontal + mainAreaLayout.spacing + expandedToggleLayout.preferredWidth;
            // A shown icon costs its width plus one more spacing gap.
            if (isTotallyInheritedIconLayout.gameObject.activeSelf)
            {
                totalPrimaryInternalLayoutRight += isTotallyInheritedIconLayout.preferredWidth;
                totalPrimaryInternalLayoutRight += mainAreaLayout.spacing;
            }
            
            float totalFlexContentLayoutInternalRight = rightAreaLayout.padding.horizontal;
            bool isEditBtnActive = editBtnLayout.gameObject.activeSelf;
            if (isEditBtnActive)
            {
                totalFlexContentLayoutInternalRight += editBtnLayout.preferredWidth;
            }
            bool isWarningActive = warningLayout.gameObject.activeSelf;
            if (isWarningActive)
            {
                totalFlexContentLayoutInternalRight += warningLayout.preferredWidth;
            }
            // Spacing is added only when both items are active, since it is a gap between them.
            if (isEditBtnActive && isWarningActive)
            {
                totalFlexContentLayoutInternalRight += rightAreaLayout.spacing;
            }
            
            // Example: width 400, height 24, main row padding 8/4 with spacing 4, flex padding 0/0
            // with spacing 4, giving (384, 20). Title area 4 + 4 plus title 60 and count 20 is 88;
            // main area 0 + 4 + toggle 16 is 20; edit button 24. The width left is 384 − 88 − 20 −
            // 24 = 252, returned as (252, 20).
            var flexContentSize = mainRowSizeDelta;
            flexContentSize -= staticInternalLayoutSizeDelta;
            flexContentSize -= flexContentInternalLayoutSizeDelta;
            float valueWidth = flexContentSize.x;
            valueWidth -= totalPrimaryInternalLayout;
            valueWidth -= totalPrimaryInternalLayoutRight;
            valueWidth -= totalFlexContentLayoutInternalRight;

            flexContentSize = new Vector2(valueWidth, flexContentSize.y);
            return flexContentSize;
        }

        /// <summary>
        /// Mirrors the height measurement: the text is laid out at the DPI scale, and the width is
        /// scaled back and rounded. The generator is created once and reused.
        /// </summary>
        private float GetEstimateWidth(ZText label, Vector2 size)
        {
            string text = label.text;
            var settings = label.GetGenerationSettings(size);
            settings.scaleFactor = RetinaSupport.uiDPIScale;
            if (labelSizeCheckerTextGen == null)
            {
                labelSizeCheckerTextGen = new UnityEngine.TextGenerator(text.Length);
            }
            float rawPreferredWidth = labelSizeCheckerTextGen.GetPreferredWidth(text, settings);
            var prefWidth = Mathf.Round(rawPreferredWidth / RetinaSupport.uiDPIScale);
            return prefWidth;
        }
    }
}
