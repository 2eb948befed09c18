/*
 * Fades an element's opacity between a visible and a hidden alpha value on top of the Animatable
 * base. OriginalState, exposed as Transparent, decides the direction: true tweens from visible to
 * hidden, false the other way.
 */
using application.logic;
using static iTweeniGUI;
using static iTween;
using ui.screens;
using UnityEngine;

namespace ui.common
{
    public class TransparencyAnimation : Animatable
    {
        [SerializeField]
        private float visibleAlpha = 1;

        /// <summary>
        /// Defaults to 0, which is fully transparent.
        /// </summary>
        [SerializeField]
        private float hidedAlpha;

        [SerializeField]
        private bool hideWhenTransparence;

        protected float FromAlpha
        {
            get
            {
                return OriginalState ? visibleAlpha : hidedAlpha;
            }
        }

        protected float TargetAlpha
        {
            get
            {
                return OriginalState ? hidedAlpha : visibleAlpha;
            }
        }

        protected override object From
        {
            get
            {
                return FromAlpha;
            }
        }

        protected override object Target
        {
            get
            {
                return TargetAlpha;
            }
        }

        protected override bool HideInOriginalState
        {
            get
            {
                return hideWhenTransparence;
            }
        }

        public bool Transparent
        {
            get
            {
                return OriginalState;
            }

            set
            {
                OriginalState = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // The tween calls this method by name on each update, so renaming UpadateAlpha breaks
            // the fade.
            onUpdateName = "UpadateAlpha";
            easeType = EaseType.easeInOutQuad;

            // When hiding is tied to transparency, a disabled element starts in the transparent
            // state.
            if (hideWhenTransparence)
            {
                _originalState = !Holder.enabled;
            }
        }

        private void UpadateAlpha(float alpha)
        {
            Holder.opacity = alpha;
        }

        /// <summary>
        /// SetFrom and SetTarget jump straight to an end value without tweening.
        /// </summary>
        protected override void SetFrom()
        {
            Holder.setOpacity(FromAlpha);
        }

        protected override void SetTarget()
        {
            Holder.setOpacity(TargetAlpha);
        }

        /// <summary>
        /// Screen transitions do not change the fade.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }
    }
}
