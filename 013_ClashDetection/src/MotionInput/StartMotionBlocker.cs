/*
 * Wraps another continuous motion and stops gestures that begin on UI. Each start ray is tested
 * with a UIRaycaster: on a miss it is forwarded, and on a hit the wrapped motion is cancelled
 * instead. Move and stop rays are forwarded unchanged with this component as sender, and enabling
 * or disabling this component does the same to the wrapped motion.
 */
using MotionInput.RayCast;
using System;
using UnityEngine;

namespace MotionInput
{
    public class StartMotionBlocker : ContinuousMotionBase
    {
        [SerializeField]
        private ContinuousMotionBase _motion;

        private RaycasterBase _raycaster = new UIRaycaster();

        public override event EventHandler<RayRef> MotionStartEvent = delegate { };
        public override event EventHandler<RayRef> MotionStopEvent = delegate { };
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        private void Awake()
        {
            _motion.MotionStartEvent += MotionStartHandler;
            _motion.MotionStopEvent += (x, y) => MotionStopEvent(this, y);
            _motion.MotionEvent += (x, y) => MotionEvent(this, y);
        }

        public override void CancelMotion()
        {
            _motion.CancelMotion();
        }

        private void OnEnable()
        {
            _motion.enabled = true;
        }

        private void OnDisable()
        {
            // Cancelling before disabling clears any drag in progress, so it is not resumed when
            // the component is enabled again.
            _motion.CancelMotion();
            _motion.enabled = false;
        }

        private void MotionStartHandler(object sender, RayRef data)
        {
            RaycastHit hit;
            if (!_raycaster.Raycast(data.ray, out hit, SettingsService.ignoreTransparentOnClick))
            {
                MotionStartEvent(this, data);
            }
            else
            {
                // When MouseDragMotion is wrapped, the cancel runs inside its LateUpdate, so that
                // frame raises no move ray and the drag ends with no stop ray.
                _motion.CancelMotion();
            }
        }
    }
}
