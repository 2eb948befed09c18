/*
 * Position animation for a UI panel: subclasses provide start and end anchored positions, and
 * SetFrom and SetTarget snap to them. onUpdateName names updateHolderPosition, whose Vector2
 * parameter matches the boxed From and Target values.
 */
using UnityEngine;

namespace ui5
{
    public abstract class PanelAnimation : AnimatableElement
    {
        protected override void Awake()
        {
            base.Awake();

            onUpdateName = "updateHolderPosition";
        }

        protected virtual Vector2 FromPosition { get; set; }
        protected virtual Vector2 TargetPosition { get; set; }

        public virtual void updateHolderPosition(Vector2 position)
        {
            // Moves Element, which subclasses may point at another RectTransform.
            Element.anchoredPosition = position;
        }

        protected override object From
        {
            get
            {
                return FromPosition;
            }
        }

        protected override object Target
        {
            get
            {
                return TargetPosition;
            }
        }

        protected override void SetFrom()
        {
            updateHolderPosition(FromPosition);
        }

        protected override void SetTarget()
        {
            updateHolderPosition(TargetPosition);
        }
    }
}
