/*
 * Lets a layout group resize an iGUI area through Resize, with minimalSize as the floor.
 */
using UnityEngine;
using iGUI;

namespace ui.common
{
    public class Shrinker : AreaController
    {
        [SerializeField]
        public Vector2 minimalSize;

        /// <summary>
        /// Any axis below minimalSize is raised to it. The holder is refreshed only when a width or
        /// height actually changes, so repeating the same size skips the refresh.
        /// </summary>
        public void Resize(Vector2 size)
        {
            if (Holder == null)
                return;

            size.x = Mathf.Max(minimalSize.x, size.x);
            size.y = Mathf.Max(minimalSize.y, size.y);

            bool doesNeedRefresh = false;
            if (!Mathf.Approximately(Holder.positionAndSize.width, size.x))
            {
                Holder.positionAndSize.width = size.x;
                doesNeedRefresh = true;
            }

            if (!Mathf.Approximately(Holder.positionAndSize.height, size.y))
            {
                Holder.positionAndSize.height = size.y;
                doesNeedRefresh = true;
            }

            if(doesNeedRefresh)
                Holder.refreshRectSelf();
        }
    }
}
