/*
 * Merges several motion sources into one event. Awake subscribes to each listed source, rays are
 * re-raised with this component as sender while it is enabled, and OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MotionInput
{
    public sealed class MotionComposite : MotionBase
    {
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        [SerializeField]
        private List<MotionBase> _motionsList = new List<MotionBase>();

        private void Awake()
        {
            _motionsList.ForEach(x => x.MotionEvent += MotionEventHandler);
        }

        private void OnDestroy()
        {
            _motionsList.ForEach(x =>
            {
                // The Unity bool conversion skips list entries that are unassigned or already
                // destroyed.
                if (x)
                {
                    x.MotionEvent -= MotionEventHandler;
                }
            });
        }

        private void MotionEventHandler(object sender, RayRef e)
        {
            if (enabled)
            {
                MotionEvent(this, e);
            }
        }
    }
}
