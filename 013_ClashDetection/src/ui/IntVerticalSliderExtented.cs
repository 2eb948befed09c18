/*
 * A vertical integer slider that ignores input while not Active. Non-drawing events become Ignore
 * before drawing and are restored afterwards.
 */
using iGUI;
using UnityEngine;
using application.logic;

namespace ui
{
    public sealed class IntVerticalSliderExtented : iGUIIntVerticalSlider
    {
        #region Set up interactable behaviour

        [System.NonSerialized]
        private EventType backupEvent;

        private void Start()
        {
            FeaturesController.Instance.CurrentStateChanged += StateChangedHandler;
        }

        /// <summary>
        /// Active only when neither the owner's Passive flag nor the screen-driven Blocked flag is
        /// set.
        /// </summary>
        public bool Active
        {
            get
            {
                return !Passive && !Blocked;
            }
        }
        /// <summary>
        /// Write-only from outside. Owners set it to disable input independently of Blocked.
        /// </summary>
        public bool Passive { private get; set; }

        public bool Blocked { private get; set; }

        private void StateChangedHandler(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Blocked while a message box or modal box screen is current.
            Blocked = (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX);
        }

        protected override void beforeDraw()
        {
            backupEvent = e.type;
            // Repaint and Layout still pass so the slider keeps drawing while inactive.
            if (
                !Active
                && e.type != EventType.Repaint
                && e.type != EventType.Layout
                && e.type != EventType.Used
                && e.type != EventType.Ignore
            )
            {
                e.type = EventType.Ignore;
            }
            base.beforeDraw();
        }

        protected override void afterDraw()
        {
            if (!Active)
            {
                // Restores the event saved in beforeDraw for controls drawn afterwards.
                e.type = backupEvent;
            }
            base.afterDraw();
        }
        #endregion
    }
}
