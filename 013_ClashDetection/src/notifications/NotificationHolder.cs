/*
 * Animates the notification container so it sits above the bottom panel and main toolbar, raised
 * by the current Height. Setting Height starts Animate toward TargetPosition, whose y is
 * VisibleYMin minus Height. Start and each resolution change jump straight to that y instead.
 * While the container moves, updateHolderPosition shifts the holder by the change since the last
 * step, using previousPosition as the remembered offset. The holder is enabled only on the
 * scene-type screens listed in ProcessStateChanging.
 */
using application.logic;
using aux;
using ui.common;
using ui.screens;
using UnityEngine;

namespace notifications
{

    public sealed class NotificationHolder : Animatable
    {

        private float _height;

        private float BottomPanelHeight
        {
            get
            {
                float value = 0f;

                BottomPanel holdPanel = BottomPanel.Instance;

                if (holdPanel != null && holdPanel.Visible)
                {
                    value += holdPanel.Holder.rect.height + 1;
                }

                if (MainBottomToolbar.Instance.Visible)
                {
                    value += MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
                }

                return value;
            }
        }

        private float VisibleYMin
        {
            get
            {
                return UnityHelpers.ui3ScreenHeight - BottomPanelHeight;
            }
        }

        Vector2 previousPosition; // Position of container holder.

        // this is the thing that resizes the containers
        public float Height
        {
            get
            {
                return _height;
            }
            set
            {
                // Near-equal values are ignored, so setting the same height does not restart the
                // animation.
                if (Mathf.Approximately(_height, value))
                {
                    return;
                }

                _height = value;
                Animate();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Holds the name of updateHolderPosition, so renaming that method means changing this
            // string too.
            onUpdateName = "updateHolderPosition";
        }

        public void updateHolderPosition(Vector2 position)
        {
            // This is only called when container position is changed.
            // In this case container position and it's holder position is not updated.
            // So we invoke holder position update.
            Holder.updatePositionDiff(position - previousPosition, false);

            // Save previous position of holder.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }


        private void Start()
        {
            Events.Subscribe<ResolutionChange>(OnResolutionChange);
            // The holder is placed directly at the target y, without animation.
            Holder.setY(TargetPosition.y);
        }

        private void OnResolutionChange(ResolutionChange eventobject)
        {
            // Screen height feeds VisibleYMin, so the target is recomputed and applied at once.
            Holder.setY(TargetPosition.y);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes leave the holder as it was.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            {
                return;
            }

            // Only these screens enable the holder; every other screen disables it.
            bool enable = to == ScreensEnum.SCENE_SCREEN || to == ScreensEnum.RULER_SCREEN
                || to == ScreensEnum.SECTION_CUT || to == ScreensEnum.MAP_SCREEN || to == ScreensEnum.STAMPS_3D_SCREEN
                || to == ScreensEnum.POSITION_3D_POINT;
            Holder.setEnabled(enable);
        }

        private Vector2 FromPosition
        {
            get
            {
                return Holder.rect.position;
            }
        }
        
        private Vector2 TargetPosition
        {
            get
            {
                // Example: screen height 1080, a visible bottom panel of height 99 and a hidden
                // toolbar give VisibleYMin 980, and a Height of 150 puts the target y at 830.
                return new Vector2(Holder.rect.x, VisibleYMin - Height);
            }
        }
        protected override object From { get { return FromPosition; } }
        protected override object Target { get { return TargetPosition; } }

        protected override void SetFrom()
        {
            // Keeps y at its current value and records the container-to-holder offset that
            // updateHolderPosition subtracts later.
            Holder.setY(FromPosition.y);
            // Remember current difference between container position and holder position.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

         protected override void SetTarget()
        {
            Holder.setY(TargetPosition.y);
        }
        
    }
}
