/*
 * Shows a stamp colour in an edit info field, after the base refresh. One of three views appears:
 * a colour swatch for a single value, a multiple label for a mixed selection, or a none element
 * when no value is set.
 */
using iGUI;
using UnityEngine;
using ui.common;
using markup;

namespace info
{
    public class MarkerInfoStampColor : GUIEditInfoFiled, IRefreshableBy<MarkerInfoStampColor.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<ColorTypeEnum> valueEnum;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField]
        private Element inheritedElem;
        [SerializeField]
        private iGUILabel multiple;
        [SerializeField]
        iGUIElement noneElement;

        [SerializeField]
        private Element colorContainer;
        [SerializeField]
        private Element colorElement;

        public void Refresh(RefreshData data)
        {
            base.Refresh(data.baseData);

            InnerRefresh(data.valueEnum, data.isInherited, data.IsMultiple);
        }

        private void InnerRefresh(RefNullable<ColorTypeEnum> enumValue, bool isInherited, bool isMultiple)
        {
            // With IsMultiple true only the multiple label shows. A null value without multiple
            // shows the none element, and the inherited marker needs a non-multiple selection.
            bool processValue = enumValue != null && !isMultiple;
            bool noneElem = enumValue == null && !isMultiple;

            if (processValue)
            {
                // The swatch colour changes only when the swatch is shown, so while hidden it
                // keeps the last colour.
                Color color = ColorsDef.ConvertToColor(enumValue.Value);
                colorElement.backgroundColor = color;
            }

            colorContainer.setEnabled(processValue);
            multiple.setEnabled(isMultiple);
            noneElement.setEnabled(noneElem);
            inheritedElem.setEnabled(isInherited && !isMultiple);
        }
    }
}
