/*
 * A drag ghost that follows the mouse: every LateUpdate moves its transform to the mouse's
 * screen-pixel position, and its width and height can be set separately.
 */
using UnityEngine;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAndSchedulerGhost : MonoBehaviour
    {
        RectTransform _rt;
        /// <summary>
        /// Fetched on first use rather than in Awake, so SetHeight and SetWidth work even before
        /// Awake runs.
        /// </summary>
        RectTransform rectTransform
        {
            get
            {
                if (_rt == null)
                {
                    _rt = transform as RectTransform;
                }
                return _rt;
            }
        }

        /// <summary>
        /// Changes only the height and keeps the current width.
        /// </summary>
        public void SetHeight(float h)
        {
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, h);
        }
        public void SetWidth(float w)
        {
            var sd = rectTransform.sizeDelta;
            sd.x = w;
            rectTransform.sizeDelta = sd;
        }
        void LateUpdate()
        {
            UpdatePositionByMousePosition();
        }
        public void UpdatePositionByMousePosition() 
        {
            transform.position = Input.mousePosition;
        }
    }
}
