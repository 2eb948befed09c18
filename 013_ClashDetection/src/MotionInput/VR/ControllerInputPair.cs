/*
 * Serializable Inspector pair of an OVR controller and button, read-only from code. The defaults
 * are all controllers and any button, so an unchanged pair reacts to any button press.
 */
using System;
using UnityEngine;

namespace MotionInput.VR
{
    [Serializable]
    public sealed class ControllerInputPair
    {
        [SerializeField]
        private OVRInput.Controller _controller = OVRInput.Controller.All;

        [SerializeField]
        private OVRInput.Button _button = OVRInput.Button.Any;

        public OVRInput.Controller Controller
        {
            get
            {
                return _controller;
            }
        }

        public OVRInput.Button Button
        {
            get
            {
                return _button;
            }
        }
    }
}
