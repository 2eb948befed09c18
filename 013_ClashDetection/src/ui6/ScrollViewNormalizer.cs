/*
 * Holds a ScrollRect's vertical scroll position steady across size changes: the normalized
 * position is cached every frame, and when the rect's dimensions change, any different position is
 * put back to the cached value.
 */
using UnityEngine;

namespace ui6
{
    [RequireComponent(typeof(UnityEngine.UI.ScrollRect))]
    public class ScrollViewNormalizer : MonoBehaviour
    {
        [SerializeField] UnityEngine.UI.ScrollRect scroll;
        
        private float cachedYPos;

        private void Awake()
        {
            if(scroll == null)
            {
                scroll = GetComponent<UnityEngine.UI.ScrollRect>();
            }
            cachedYPos = scroll.verticalNormalizedPosition;
        }

        private void Update()
        {
            cachedYPos = scroll.verticalNormalizedPosition;
        }

        private void OnRectTransformDimensionsChange()
        {
            // The cache is refreshed only in Update, so here it still holds the position from
            // before the resize.
            if(scroll.verticalNormalizedPosition != cachedYPos)
            {
                scroll.verticalNormalizedPosition = cachedYPos;
            }
        }
    }
}
