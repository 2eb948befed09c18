/*
 * Raises a ray from the controller's position along its forward axis on each frame the configured
 * VR input goes down. Under OculusVRForced, either of two OVR input pairs or a key counts. Under
 * SteamVRForced, only the Vive key counts, and otherwise nothing fires.
 */
using UnityEngine;
using System;

namespace MotionInput.VR
{
    public sealed class ControllerClickMotion : MotionBase
    {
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

        private void Update()
        {
            if (CheckDown())
            {
                var ray = new Ray(_controllerTransform.position, _controllerTransform.forward);
                MotionEvent(this, new RayRef(ray));
            }
        }

        private bool CheckDown()
        {
            if (VRManager.OculusVRForced)
            {
                // Any one of the three inputs going down is enough.
                return OVRInput.GetDown(_oculusInputPair.Button, _oculusInputPair.Controller) || OVRInput.GetDown(_oculusXboxPair.Button, _oculusXboxPair.Controller) || Input.GetKeyDown(_oculusKeyCode);
            }
            else if (VRManager.SteamVRForced)
            {
                return Input.GetKeyDown(_viveKeyCode);
            }

            return false;
        }
    }
}
