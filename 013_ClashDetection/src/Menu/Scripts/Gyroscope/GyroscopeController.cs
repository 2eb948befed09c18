/*
 * Per-frame reporter of device rotation: while IsActivated is set and the gyroscope is enabled, it
 * sends a GyroAxesChange event with the rotation of the last frame in degrees. On devices without
 * a gyroscope the component disables itself, so its Update never runs there.
 */
using System;
using aux;
using UnityEngine;

namespace Menu.Scripts.Gyroscope
{
    public sealed class GyroscopeController : MonoBehaviour
    {
        public static GyroscopeController Instance
        {
            get
            {
                return Singleton<GyroscopeController>.Instance;
            }
        }

        public static bool IsGyroscopeSupported
        {
            get
            {
                return SystemInfo.supportsGyroscope;
            }
        }

        public event Action OnIsActivatedWasChanged;

        private bool _isActivated;

        /// <summary>
        /// Raises OnIsActivatedWasChanged only on an actual change.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                return this._isActivated;
            }
            set
            {
                if (this._isActivated == value)
                {
                    return;
                }
                this._isActivated = value;
                if (this.OnIsActivatedWasChanged != null)
                {
                    this.OnIsActivatedWasChanged();
                }
            }
        }

        private void Awake()
        {
            this.enabled = IsGyroscopeSupported;
        }

        private void Start()
        {
        }

        // Update is called once per frame
        private void Update()
        {
            if (!this.IsActivated)
                return;

            this.SendRotationEvent();
        }

        private void SendRotationEvent()
        {
            // This component never turns Input.gyro on; it only skips frames where it is off.
            if (!Input.gyro.enabled)
            {
                return;
            }

            // The device y rate, negated, becomes x and the device x rate becomes y. 57.29578 is
            // 180/π, so radians per second times frame time become degrees. Example: 0.5 rad/s on
            // y over 0.02 s gives x ≈ -0.573.
            var sensitivity = new Vector2(-Input.gyro.rotationRateUnbiased.y, Input.gyro.rotationRateUnbiased.x) *
                              Time.deltaTime * 57.29578f;

            // Frames with no measurable rotation send no event.
            if (Mathf.Approximately(sensitivity.x,0) && Mathf.Approximately(sensitivity.y,0))
            {
                // do not send events since there is no action
                return;
            }

            Events.CallSync<GyroAxesChange>(new GyroAxesChange()
                                                {
                                                    stateAxes = sensitivity
                                                });
        }
    }
}
