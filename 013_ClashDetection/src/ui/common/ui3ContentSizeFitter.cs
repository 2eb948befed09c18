/*
 * Sizes an area to wrap its children, summing the sizes of active, non-ignored children with
 * padding, margins and item spacing along each enabled axis. A refresh is requested by a flag and
 * performed in Update while the holder is visible; it also runs whenever the holder's rect
 * refreshes. A resize refreshes the holder and its parent, which can fire the rect-refresh hook
 * again. refreshCounter therefore allows five changing passes in a row before it logs an error.
 */
using iGUI;
using ui;
using ui.common;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// One way for using this script is for buttons with different titles lengths.
    /// But it can be used to make any area wrap content.
    /// </summary>
    public class ui3ContentSizeFitter : AreaController
    {
        [SerializeField]
        protected bool fitByX = true;

        [SerializeField]
        protected bool fitByY = true;

        [SerializeField]
        protected Vector2 minimalSize;

        /// <summary>
        /// Set by FireRepaintRequest; it stays set while the holder is hidden, so the refresh runs
        /// once the holder shows.
        /// </summary>
        private bool _doesNeedRefresh;

        /// <summary>
        /// Counts consecutive refreshes that changed the size; a pass with no change resets it.
        /// </summary>
        private int refreshCounter;

        protected override void Awake()
        {
            base.Awake();

            // Ties the size to every rect refresh of the holder, including the ones Refresh itself
            // causes.
            Holder.OnRectDidRefresh += () =>
            {
                Refresh();
            };
        }

        protected override void Start()
        {
            FireRepaintRequest();
        }

        public void FireRepaintRequest()
        {
            _doesNeedRefresh = true;
        }

        private void Update()
        {
            if (!iGUIHelper.IsVisible(Holder))
            {
                return;
            }

            if (_doesNeedRefresh)
            {
                Refresh();
                _doesNeedRefresh = false;
            }
        }

        [ContextMenu("Refresh")]
        protected virtual bool Refresh()
        {
            if (!iGUIHelper.IsVisible(Holder))
            {
                return false;
            }

            bool wasChanged = false;

            float newWidth = Width;
            if (!Mathf.Approximately(Holder.positionAndSize.width, newWidth))
            {
                Holder.positionAndSize.width = newWidth;
                wasChanged = true;
            }

            float newHeight = Height;
            if (!Mathf.Approximately(Holder.positionAndSize.height, newHeight))
            {
                Holder.positionAndSize.height = newHeight;
                wasChanged = true;
            }

            // After five changing passes in a row, the sixth logs the holder's full name, skips
            // the layout and resets the count.
            if (wasChanged)
            {
                if (refreshCounter < 5)
                {
                    RefreshLayout();
                    refreshCounter++;
                    RefreshParentLayout();
                } else
                {
                    Debug.LogError("refresh cycle for:\n" + aux.UnityHelpers.FullName(Holder));
                    refreshCounter = 0;
                }
            } else
            {
                refreshCounter = 0;
            }

            return wasChanged;
        }

        protected virtual void RefreshLayout()
        {
            Holder.refreshRectSelf();
        }

        private void RefreshParentLayout()
        {
            Holder.container.refreshRect();
        }

        protected virtual float Width
        {
            get
            {
                if (Holder == null)
                {
                    return default(float);
                }

                // With fitting off on this axis the current width is kept, so Refresh sees no
                // change.
                if (!fitByX)
                {
                    return Holder.positionAndSize.width;
                }

                // Example: margins and padding summing to 10, three counted children 20 wide, and
                // itemsMargin left 2 and right 3 give 10 + 60 + 2·3 + 3·2 = 82. This is raised to
                // minimalSize.x if that is larger.
                int count = 0;
                float width = Holder.margin.left + Holder.margin.right + Holder.padding.left + Holder.padding.right;
                for (int i = 0; i < Holder.itemCount; i++)
                {
                    iGUIElement item = Holder.items[i];
                    // Inactive children, and those whose ui3ElementLayout sets ignore, add neither
                    // size nor spacing.
                    if (item == null || !item.isActiveAndEnabled)
                    {
                        continue;
                    }

                    ui3ElementLayout iLayout = item.GetComponent<ui3ElementLayout>();
                    if (iLayout != null && iLayout.ignore)
                    {
                        continue;
                    }
                    count++;
                    float iwidth = item.rect.width;
                    width += iwidth;
                }

                if (count > 0)
                {
                    int margin = Holder.itemsMargin.left * count + Holder.itemsMargin.right * (count - 1);
                    width += margin;
                }

                return Mathf.Max(minimalSize.x, width);
            }
        }

        protected virtual float Height
        {
            get
            {
                if (Holder == null)
                {
                    return default(float);
                }

                if (!fitByY)
                {
                    return Holder.positionAndSize.height;
                }

                int count = 0;
                float height = Holder.margin.top + Holder.margin.bottom + Holder.padding.top + Holder.padding.bottom;
                for (int i = 0; i < Holder.itemCount; i++)
                {
                    iGUIElement item = Holder.items[i];
                    if (item == null || !item.isActiveAndEnabled)
                    {
                        continue;
                    }

                    ui3ElementLayout iLayout = item.GetComponent<ui3ElementLayout>();
                    if (iLayout != null && iLayout.ignore)
                    {
                        continue;
                    }
                    count++;
                    float iheight = item.rect.height;
                    height += iheight;
                }

                // Uses the same spacing rule as the width: top once per child and bottom once per
                // gap.
                if (count > 0)
                {
                    height += Holder.itemsMargin.top * count + Holder.itemsMargin.bottom * (count - 1);
                }

                return Mathf.Max(minimalSize.y, height);
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
        }

        /// <summary>
        /// Zeroes the minimum so Refresh measures the content alone, then stores the resulting size
        /// as the new minimum. If the holder is hidden, the unchanged current size is stored.
        /// </summary>
        [ContextMenu("Refresh and update minimal size")]
        protected virtual void RefreshAndUpdateMinimalSize()
        {
            if (Holder == null)
            {
                Initialize();
            }
            minimalSize.x = 0;
            minimalSize.y = 0;

            Refresh();

            minimalSize.x = Holder.positionAndSize.width;
            minimalSize.y = Holder.positionAndSize.height;
        }
    }
}
