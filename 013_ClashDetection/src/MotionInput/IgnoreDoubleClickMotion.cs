/*
 * Forwards rays from a source motion but drops the second click of a quick pair. A click within
 * 0.35 s of the previous one is swallowed once, and the next click passes again. Every click,
 * whether swallowed or not, restarts the interval.
 */
using System;
using UnityEngine;

namespace MotionInput
{
    public sealed class IgnoreDoubleClickMotion : MotionBase
    {
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        [SerializeField]
        private MotionBase _motion;

        private const float doubleClickInterval = 0.35f;
        private bool waitingForDoubleClick = true;
        private float _lastClickTime;

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
            // Awake clears the flag so that the very first click always passes, whatever
            // _lastClickTime holds.
            ResetClicks();
        }

        private void OnDestroy()
        {
            if (_motion != null)
            {
                _motion.MotionEvent -= MotionEventHandler;
            }
        }

        private void MotionEventHandler(object sender, RayRef e)
        {
            if (!enabled)
                return;

            // Example: clicks at 1.0, 1.2 and 1.3 s. The first passes and sets the flag. The
            // second, 0.2 s later, is swallowed and clears it. The third passes although only 0.1
            // s has gone by, because the flag is clear.
            if (!(waitingForDoubleClick && (Time.time - _lastClickTime < doubleClickInterval)))
            {
                waitingForDoubleClick = true;
                MotionEvent(this, e);
            }
            else
            {
                waitingForDoubleClick = false;
            }
            // Also updated for swallowed clicks, so a steady fast stream alternates between passed
            // and swallowed clicks.
            _lastClickTime = Time.time;
        }

        private void ResetClicks()
        {
            waitingForDoubleClick = false;
        }
    }
}
