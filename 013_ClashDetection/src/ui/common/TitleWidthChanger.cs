/*
 * Resizes the element's width to fit its localized title, in edit mode as well as in play. Refresh
 * runs at Start, on each localized title change subscribed in OnEnable, and from SetMaxWidth or
 * RefreshLayout. It measures the text with the element's style, widens to a visible alignment
 * reference if that is wider, and caps the result at maxWidth.
 */
using iGUI;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Element))]
    public class TitleWidthChanger : MonoBehaviour
    {
        [SerializeField]
        private float borders;

        [SerializeField]
        private float maxWidth;

        [SerializeField]
        private bool refreshParent;

        [SerializeField]
        private Element alignReference;

        private GUIContent content;

        private Element holder;

        protected virtual void Awake()
        {
            holder = GetComponent<Element>();
            content = new GUIContent();
        }

        protected virtual void Start()
        {
            Refresh(holder.LocalazedText);
        }

        /// <summary>
        /// Fetches the element if it is not yet set, so the subscription has a target.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (holder == null)
            {
                holder = GetComponent<Element>();
            }

            holder.OnLocalizedTitleWasChanged += Refresh;
        }

        protected virtual void OnDisable()
        {
            holder.OnLocalizedTitleWasChanged -= Refresh;
        }

        /// <summary>
        /// Example: text 80 wide, margins 5 and 5 and borders 4 give 98; a visible reference 120
        /// wide lifts this to 120; a maxWidth of 100 caps it at 100. A maxWidth of zero or less
        /// means no cap.
        /// </summary>
        protected virtual void Refresh(string text)
        {
            content.text = text;

            float require = holder.Style.CalcSize(content).x + holder.margin.left + holder.margin.right + 2f * borders;
            float available = (alignReference != null && iGUIHelper.IsVisible(alignReference) && alignReference.rect.width > require) ? alignReference.rect.width : require;
            float newWidth = maxWidth > 0f ? Mathf.Min(available, maxWidth) : available;

            if (Mathf.Approximately(holder.positionAndSize.width, newWidth))
            {
                return;
            }

            holder.positionAndSize.width = newWidth;

            // In play mode the full rect refresh runs, and optionally the container's too; in edit
            // mode only the element's own rect is refreshed.
            if (Application.isPlaying)
            {
                holder.refreshRect();

                if (refreshParent && holder.container != null)
                {
                    holder.container.refreshRect();
                }
            } else
            {
                holder.refreshRectSelf();
            }

            if (holder.Style.clipping == TextClipping.Clip)
            {
                holder.RefreshVisibleText();
            }
        }

        [ContextMenu("Refresh")]
        protected virtual void OnValidate()
        {
        }

        protected void RefreshLayout()
        {
            if (holder == null)
            {
                return;
            }

            Refresh(holder.LocalazedText);
        }

        public void SetMaxWidth(float newMaxWidth)
        {
            maxWidth = newMaxWidth;

            if (holder == null)
            {
                return;
            }

            Refresh(holder.LocalazedText);
        }
    }
}
