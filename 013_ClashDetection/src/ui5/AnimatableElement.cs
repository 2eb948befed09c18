/*
 * Base for animated UI elements that caches the element's RectTransform and the nearest parent
 * Canvas in Awake. Once Reset has run, it turns pixel snapping off when an animation starts and
 * back on when it finishes. Subclasses can override the two handlers to change that behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class AnimatableElement : Animatable5
    {
        public RectTransform Element { get; protected set; }
        public Canvas Canvas { get; protected set; }

        protected bool PixelPerfect
        {
            set
            {
                // A nested canvas follows its root's pixel-perfect setting unless
                // overridePixelPerfect is set, so that flag is raised first for the value below to
                // apply.
                if (!Canvas.isRootCanvas)
                {
                    Canvas.overridePixelPerfect = true;
                }

                Canvas.pixelPerfect = value;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            Element = transform as RectTransform;
            Canvas = GetComponentInParent<Canvas>();
        }

        public override void Reset()
        {
            base.Reset();

            // если активен PixelPerfect, то во время анимации будут большие скачеки
            AnimationStarted += DisablePixelPerfect;
            AnimationFinished += EnablePixelPerfect;
        }

        protected virtual void EnablePixelPerfect()
        {
            PixelPerfect = true;
        }

        protected virtual void DisablePixelPerfect()
        {
            PixelPerfect = false;
        }
    }
}
