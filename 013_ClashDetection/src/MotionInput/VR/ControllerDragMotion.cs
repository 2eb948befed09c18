/*
 * Tracks a held VR controller button as start, move and stop rays cast from the controller along
 * its forward axis. Input is read as in ControllerClickMotion: two OVR input pairs or a key under
 * OculusVRForced, the Vive key under SteamVRForced, and nothing otherwise.
 */
using MotionInput.RayCast;
using System;
using UnityEngine;

namespace MotionInput.VR
{
    public sealed class ControllerDragMotion : ContinuousMotionBase
    {
        public override event EventHandler<RayRef> MotionStartEvent = delegate { };
        public override event EventHandler<RayRef> MotionStopEvent = delegate { };
        public override event EventHandler<RayRef> MotionEvent = delegate { };

        [SerializeField]
        private ControllerInputPair _oculusInputPair;

        [SerializeField]
        private ControllerInputPair _oculusXboxPair;

        [SerializeField]
        private KeyCode _oculusKeyCode;

        [SerializeField]
        private KeyCode _viveKeyCode;

        [SerializeField]
        private Transform _controllerTransform;

        private bool _inDrag;

        /// <summary>
        /// Clears the hold flag only, so move rays stop but the later release still raises a stop
        /// ray.
        /// </summary>
        public override void CancelMotion()
        {
            _inDrag = false;
        }

        private void LateUpdate()
        {
            // LateUpdate checks press, release and hold in that order, so a press and release in
            // one frame raise start and stop but no move.
            if (CheckDown())
            {
                _inDrag = true;
                MotionStartEvent(this, CalculateData());
            }
            // Release is not gated on _inDrag, so every release raises a stop ray, including after
            // CancelMotion or when no press was seen.
            if (CheckUp())
            {
                _inDrag = false;
                MotionStopEvent(this, CalculateData());
            }
            if (_inDrag)
            {
                MotionEvent(this, CalculateData());
            }
        }

        private RayRef CalculateData()
        {
            var ray = new Ray(_controllerTransform.position, _controllerTransform.forward);
            return new RayRef(ray);
        }

        private bool CheckDown()
        {
            if (VRManager.OculusVRForced)
            {
                return OVRInput.GetDown(_oculusInputPair.Button, _oculusInputPair.Controller) || OVRInput.GetDown(_oculusXboxPair.Button, _oculusXboxPair.Controller) || Input.GetKeyDown(_oculusKeyCode);
            }
            else if (VRManager.SteamVRForced)
            {
                return Input.GetKeyDown(_viveKeyCode);
            }

            return false;
        }

        private bool CheckUp()
        {
            if (VRManager.OculusVRForced)
            {
                return OVRInput.GetUp(_oculusInputPair.Button, _oculusInputPair.Controller) || OVRInput.GetUp(_oculusXboxPair.Button, _oculusXboxPair.Controller) || Input.GetKeyUp(_oculusKeyCode);
            }
            else if (VRManager.SteamVRForced)
            {
                return Input.GetKeyUp(_viveKeyCode);
            }

            return false;
        }
    }
}
