/*
 * Passes on rays from the serialized source motion only when they miss every UI element, so clicks
 * that land on UI are swallowed. The source is subscribed in Awake, and each passed ray is
 * re-raised with this component as sender.
 */
using MotionInput.RayCast;
using System;
using UnityEngine;

namespace MotionInput
{
    public sealed class BlockerMotion : MotionBase
    {
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        [SerializeField]
        private MotionBase _motion;

        UIRaycaster _raycaster = new UIRaycaster();

        private void Awake()
        {
            _motion.MotionEvent += MotionEventHandler;
        }

        private void MotionEventHandler(object sender, RayRef data)
        {
            if (!enabled)
            {
                return;
            }

            RaycastHit hit;
            if (_raycaster.Raycast(data.ray, out hit, SettingsService.ignoreTransparentOnClick) == false)
            {
                MotionEvent(this, data);
            }
        }
    }
}
