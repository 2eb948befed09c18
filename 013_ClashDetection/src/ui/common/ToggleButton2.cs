/*
 * Shows one of two views for a boolean state and forwards clicks from one or two clicker elements.
 * A click never changes the state by itself; it only raises clickCallback, and the listener
 * decides whether to call SetState, Toggle, On or Off. Every state change goes through SetState,
 * which swaps the views and raises CurrentStateChanged.
 */
using iGUI;
using System;
using UnityEngine;

namespace ui.common
{
    [RequireComponent(typeof(iGUIElement))]
    public class ToggleButton2 : MonoBehaviour
    {
        public event Action clickCallback;
        public event Action<int> CurrentStateChanged;

        [SerializeField]
        private iGUIElement container;

        [SerializeField]
        private Element clickerOn;

        [SerializeField]
        private Element clickerOff;

        [SerializeField]
        private iGUIElement viewOn;

        [SerializeField]
        private iGUIElement viewOff;

        [SerializeField]
        private bool _state;

        private void Awake()
        {
            if (container == null)
            {
                container = GetComponent<iGUIElement>();
            }

            clickerOn.clickCallback += OnClick;
            // Both clickers may be the same element; subscribing once keeps one click from raising
            // clickCallback twice.
            if (clickerOn != clickerOff)
            {
                clickerOff.clickCallback += OnClick;
            }
        }

        private void OnClick()
        {
            if (clickCallback != null)
            {
                clickCallback();
            }
        }

        /// <summary>
        /// Keeps the views in line with the serialized state when it is edited in the inspector,
        /// without raising CurrentStateChanged.
        /// </summary>
        private void OnValidate()
        {
            viewOn.setEnabled(_state);
            viewOff.setEnabled(!_state);
        }

        public void SetEnabled(bool enab)
        {
            container.setEnabled(enab);
        }

        public bool IsEnabled()
        {
            return container.enabled;
        }

        public void Toggle()
        {
            SetState(!_state);
        }

        public void SetState(bool on)
        {
            // Setting the current value again neither touches the views nor raises the event.
            if (_state != on)
            {
                _state = on;

                viewOn.setEnabled(on);
                viewOff.setEnabled(!on);

                if (CurrentStateChanged != null)
                {
                    CurrentStateChanged(CurrentState);
                }
            }
        }

        public int CurrentState
        {
            get
            {
                if (_state)
                {
                    return 1;
                }

                return 0;
            }

            set
            {
                // Only 1 means on; any other value, such as 2, turns the switch off.
                SetState(value == 1);
            }
        }

        public void On()
        {
            SetState(true);
        }

        public void Off()
        {
            SetState(false);
        }

        public bool IsOn
        {
            get {
                return _state;
            }
        }

        public bool IsOff
        {
            get
            {
                return !_state;
            }
        }

        /// <summary>
        /// Applies to both clickers; when they are the same element, the same value is set twice.
        /// </summary>
        public void SetIntercactable(bool interactable)
        {
            clickerOn.Interactable = interactable;
            clickerOff.Interactable = interactable;
        }

        public void FireOnClick()
        {
            OnClick();
        }

        /// <summary>
        /// Visible and Interactable each hold when either clicker is visible or active.
        /// </summary>
        public bool Visible
        {
            get
            {
                return clickerOn.Visible || clickerOff.Visible;
            }
        }

        public bool Interactable
        {
            get
            {
                return clickerOn.Active || clickerOff.Active;
            }
        }
    }
}
