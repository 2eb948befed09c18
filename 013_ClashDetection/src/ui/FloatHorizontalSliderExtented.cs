/*
 * A float slider that ignores input while it is not interactable. Non-drawing events are turned
 * into Ignore before drawing and restored afterwards.
 */
using aux;
using iGUI;
using UnityEngine;
using application.logic;

namespace ui
{
    public class FloatHorizontalSliderExtented : iGUIFloatHorizontalSlider
    {

        #region Set up interactable behaviour

        /// <summary>
        /// Combines the external setter with "not overlaid by a message box". It is null before
        /// Awake, which IsInteractable treats as interactable.
        /// </summary>
        private IGetEventedProperty<bool> IsInteractableProp;

        [System.NonSerialized]
        private EventType backupEvent;

        protected virtual void Awake()
        {
            IsInteractableProp = new AllTrueProps(
                IsInteractableSetter,
                new PropertyNot(IsOverlayedByMessageBox)
            );
        }

        protected virtual void Start()
        {
            // Subscribes to screen changes so the overlay flag follows the current screen.
            FeaturesController.Instance.CurrentStateChanged += StateChangedHandler;
        }

        /// <summary>
        /// True while a message box or modal box screen is current.
        /// </summary>
        private EventedProperty<bool> IsOverlayedByMessageBox = new EventedProperty<bool>(false);
        /// <summary>
        /// A public switch owners can set to disable input. It defaults to true.
        /// </summary>
        public EventedProperty<bool> IsInteractableSetter = new EventedProperty<bool>(true);

        private bool IsInteractable
        {
            get
            {
                return (IsInteractableProp == null || IsInteractableProp.Value);
            }
        }

        private void StateChangedHandler(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
        {
            // Example: a change to MODAL_BOX sets the flag, and a change to any other screen
            // clears it.
            IsOverlayedByMessageBox.Value = (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX);
        }
        
        protected override void beforeDraw()
        {
            backupEvent = e.type;
            // Repaint and Layout still pass so the slider keeps drawing; Used and Ignore need no
            // change.
            if (
                !IsInteractable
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
            // Restores the event type saved in beforeDraw so controls drawn after this one see the
            // original event.
            if (!IsInteractable)
            {
                e.type = backupEvent;
            }
            base.afterDraw();
        }
        #endregion
    }
}
