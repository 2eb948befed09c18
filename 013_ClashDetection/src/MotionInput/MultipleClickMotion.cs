/*
 * Turns bursts of clicks from a source motion into one event. Clicks count up while each follows
 * the previous one within _clickDelay seconds, and the event fires on the click that reaches
 * _clickCount. Clicks made with Left Alt held are ignored and leave both the count and the timer
 * untouched.
 */
using System;
using UnityEngine;

namespace MotionInput
{
    public sealed class MultipleClickMotion : MotionBase
    {
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        private const int MinClickCount = 2;
        private const int MaxClickCount = 5;

        private const float MinDelay = 0.1f;
        private const float MaxDelay = 1.0f;

        [SerializeField, Range(MinClickCount, MaxClickCount)]
        private int _clickCount = MinClickCount;

        [SerializeField, Range(MinDelay, MaxDelay)]
        private float _clickDelay = MinDelay;

        [SerializeField]
        private MotionBase _motion;

        private int _currentClickCount = 0;
        private float _lastClickTime;

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
            ResetClicks();
        }

        private void OnDestroy()
        {
            if (_motion)
            {
                _motion.MotionEvent -= MotionEventHandler;
            }
        }

        private void MotionEventHandler(object sender, RayRef e)
        {
            if (!enabled)
                return;

            if (Input.GetKey(KeyCode.LeftAlt))
                return;

            // A gap longer than the delay starts a new burst, and a gap exactly equal to it
            // continues the burst.
            if (Time.time - _lastClickTime > _clickDelay)
                _currentClickCount = 0;

            _currentClickCount++;

            // Example with count 2 and delay 0.3: clicks at 5.0, 5.2 and 5.4 s give counts 1, then
            // 2 (fires and resets to 0), then 1 again, so a triple click fires once.
            if (_currentClickCount == _clickCount)
            {
                ResetClicks();
                MotionEvent(this, e);
            }
            // Also written after ResetClicks, so a quick click right after a fire begins a new
            // burst at count 1.
            _lastClickTime = Time.time;
        }

        private void ResetClicks()
        {
            _currentClickCount = 0;
            _lastClickTime = -_clickDelay;
        }
    }
}
