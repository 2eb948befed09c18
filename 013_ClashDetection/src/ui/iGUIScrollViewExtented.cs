/*
 * A scroll view that draws with its own GUI skin, shows a placeholder element when it has no
 * items, and raises OnRectRefreshed after each rect refresh. While passive, it moves the shared
 * mouse position to (-1, -1) during drawing so nothing inside reacts to hover or clicks, then
 * restores the position afterwards.
 */
using UnityEngine;

using iGUI;
using ui.common;
using aux;
using System;

namespace ui
{
    public sealed class iGUIScrollViewExtented : iGUIScrollView
    {
        #region Skin support

        [SerializeField]
        private GUISkin scrollViewSkin;

        [System.NonSerialized]
        private GUISkin backupSkin;

        /// <summary>
        /// Holds the real mouse position only between beforeDraw and afterDraw of a passive draw,
        /// and is null otherwise.
        /// </summary>
        private Vector2? lastMousePositionGUI2D;
        #endregion

        #region No element controll

        /// <summary>
        /// Message which drawn when list is empty
        /// </summary>
        [SerializeField]
        private string _noElementsMessage;
        /// <summary>
        /// Item drawn when list is empty
        /// </summary>  
        [SerializeField]
        private Element _noElementsControll;
        #endregion

        #region overrides
        protected override void beforeDraw()
        {
            base.beforeDraw();
            // The outer skin is saved here and put back in afterDraw, so the custom skin applies
            // only to this view's contents.
            backupSkin = GUI.skin;
            GUI.skin = scrollViewSkin;
            // Показать\спрятать сообщение об отсутствии элементов в списке
            if (UseNoElementsMessageControll)
            {
                // The placeholder shows only when there are zero items and it has a non-empty
                // title.
                NoElementsControll.setEnabled(IsEmptyList && !string.IsNullOrEmpty(NoElementsControll.Title));
            }

            if (passive)
            {
                lastMousePositionGUI2D = iGUIRoot.mousePositionGUI2D;
                // (-1, -1) lies outside any on-screen rect, so children see no hover or click.
                iGUIRoot.mousePositionGUI2D = new Vector2(-1, -1);
            }
        }

        public event Action OnRectRefreshed;

        public override void refreshRect()
        {
            // Listeners are called after the base has recomputed the rect, so they see the new
            // size.
            base.refreshRect();

            if(OnRectRefreshed != null)
            {
                OnRectRefreshed();
            }
        }

        protected override void afterDraw()
        {
            base.afterDraw();
            GUI.skin = backupSkin;

            // The value is cleared after restoring, so a later non-passive draw does not restore a
            // stale position.
            if (lastMousePositionGUI2D.HasValue)
            {
                
                iGUIRoot.mousePositionGUI2D = lastMousePositionGUI2D.Value;
                lastMousePositionGUI2D = null;
            }
        }
        #endregion

        #region No element controll
        /// <summary>
        /// Message which drawn when list is empty. Auto disable and enable no elements item drawing
        /// </summary>  
        public string NoElementsMessage
        {
            // Unchanged values are skipped. Without a placeholder element the message is only
            // stored.
            set
            {
                if (_noElementsMessage == value)
                {
                    return;
                }
                _noElementsMessage = value;
                if (!UseNoElementsMessageControll) return;
                NoElementsControll.Title = _noElementsMessage;
            }
            get { return _noElementsMessage; }
        }

        private string oldMsg = string.Empty;

        private bool IsEmptyList
        {
            get
            {
                return this.itemCount == 0;
            }
        }

        public Element NoElementsControll
        {
            get
            {
                return _noElementsControll;
            }
        }

        public bool UseNoElementsMessageControll
        {
            get
            {
                return NoElementsControll != null;
            }
        }

        /// <summary>
        /// Copies the serialized message into the placeholder's title once at start, since the
        /// setter runs only on later changes.
        /// </summary>
        private void Start()
        {
            if (UseNoElementsMessageControll)
            {
                NoElementsControll.Title = NoElementsMessage;
            }
        }
        #endregion
    }
}
