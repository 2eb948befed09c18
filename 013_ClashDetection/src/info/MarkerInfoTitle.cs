/*
 * Shows a marker title and resizes the container so the wrapped text fits.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class MarkerInfoTitle : GUIEditInfoFiled, IRefreshableBy<MarkerInfoTitle.RefreshData>
    {
        public struct RefreshData
        {
            public string title;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private Element text;

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            // Because the interface method is explicit, this call reaches the inherited Refresh
            // that takes the base data.
            Refresh(data.baseData);

            text.Title = data.title;
            RefreshHeight();
        }

        private void RefreshHeight()
        {
            GUIContent content = new GUIContent(text.RenderedText);
            float height = text.Style.CalcHeight(content, text.getAbsoluteRectNonScaled().width);

            // The height is the style's wrapped text height at the element's width plus its top
            // and bottom margins. For example, text 40 high with margins 6 and 4 gives 50. The
            // parent rect is refreshed afterwards.
            container.setHeight(text.margin.top + height + text.margin.bottom);
            container.container.refreshRect();
        }
    }
}
