/*
 * Animates a panel between an expanded and a minimized position, with Minimized standing for the
 * animatable's original state and an option to hide the panel in that state. From and Target give
 * the start and end positions for the current Minimized value, and updateHolderPosition moves the
 * holder by the difference from the last applied offset.
 */
using application.logic;
using UnityEngine;

namespace ui.common
{
    public class Panel : Animatable
    {
        [SerializeField]
        private bool hideWhenMinimized;

        protected override bool HideInOriginalState
        {
            get
            {
                return hideWhenMinimized;
            }
        }

        [SerializeField]
        private bool _minimized;
        protected override bool _originalState 
        {
            get { return this._minimized; }
            set { this._minimized = value; }
        }

        public virtual bool Minimized
        {
            get { return OriginalState; }
            set { OriginalState = value; }
        }

        [SerializeField]
        protected Vector2 expandedPosition;

        [SerializeField]
        protected Vector2 minimizedPosition;

        protected override void Awake()
        {
            base.Awake();
            // Matches the name of updateHolderPosition below, so renaming that method means
            // changing this string too.
            onUpdateName = "updateHolderPosition";
        }

        protected Vector2 FromPosition
        {
            get { return Minimized ? expandedPosition : minimizedPosition; }
        }

        protected Vector2 TargetPosition
        {
            get { return !Minimized ? expandedPosition : minimizedPosition; }
        }

        protected override object From
        {
            get { return FromPosition; }
        }

        protected override object Target
        {
            get { return TargetPosition; }
        }

        protected override void SetFrom()
        {
            Holder.setPosition(FromPosition);
            // Records the holder's offset from its base rect so the next updateHolderPosition
            // applies only the change.
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void SetTarget()
        {
            Holder.setPosition(TargetPosition);
        }

        private Vector2 previousPosition;

        public void updateHolderPosition(Vector2 position)
        {
            // Example: a previous offset of (0, 40) and a new position of (0, 25) move the holder
            // by (0, -15), after which the offset is read back from the rect.
            Holder.updatePositionDiff(position - previousPosition, false);
            previousPosition = Holder.rect.position - Holder.baseRect.position;
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }
    }
}
