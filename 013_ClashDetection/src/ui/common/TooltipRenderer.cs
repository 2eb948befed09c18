/*
 * On each play-mode repaint, publishes the tooltip that elements cached during the previous draw
 * to GUI.tooltip. After the children draw, it clears the cache so they can fill it again.
 */
using UnityEngine;

namespace ui.common
{
    public sealed class TooltipRenderer : Area
    {
        protected override void beforeDrawItems()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (e.type != EventType.Repaint)
            {
                return;
            }

            GUI.tooltip = Element.TooltipCache;
            GUI.changed = true;
        }

        protected override void afterDrawItems()
        {
            Element.TooltipCache = string.Empty;
        }
    }
}
