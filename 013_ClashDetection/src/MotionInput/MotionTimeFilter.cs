/*
 * Rate-limits a source motion. A ray is forwarded only when more than _motionDelay seconds have
 * passed since the last forwarded ray, and dropped rays do not restart the wait.
 */
using System;
using UnityEngine;

namespace MotionInput
{
    public sealed class MotionTimeFilter : MotionBase
    {
        private const float MinDelayTime = 0.1f;
        private const float MaxDelayTime = 4f;

        public override event EventHandler<RayRef> MotionEvent = delegate { };

        [SerializeField]
        private MotionBase _motion;

        [SerializeField, Range(MinDelayTime, MaxDelayTime)]
        private float _motionDelay = MinDelayTime;

        private float _lastEventTime;

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
            // Starting one full delay before time zero lets any ray after time zero through.
            _lastEventTime = -_motionDelay;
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
            // Example with a delay of 0.5: rays at 2.0, 2.3 and 2.6 s pass, drop (0.3 s since 2.0)
            // and pass (0.6 s since 2.0).
            if (enabled && Time.time - _lastEventTime > _motionDelay)
            {
                MotionEvent(this, e);

                _lastEventTime = Time.time;
            }
        }
    }
}
