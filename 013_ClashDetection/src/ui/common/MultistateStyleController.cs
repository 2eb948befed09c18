/*
 * Chooses a StyleController's style data from the state of the MultistateButton on the same
 * object: state 0 uses the base data and state n uses entry n-1 of styleDataExtended. Start copies
 * the button's state and follows its CurrentStateChanged event, and each state change is pushed to
 * the listed dependent controllers before the style is refreshed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(MultistateButton))]
    public class MultistateStyleController : StyleController
    {
        [SerializeField]
        protected StyleData[] styleDataExtended;

        [SerializeField]
        private List<MultistateStyleController> _dependenses;


        [SerializeField]
        private int _currentState;

        private MultistateButton Button
        {
            get { return VisibleElement as MultistateButton; }
        }

        protected override void Start()
        {
            base.Start();
            CurrentState = Button.CurrentState;
            Button.CurrentStateChanged += OnButtonStateChanged;
        }

        private void OnDestroy()
        {
            Button.CurrentStateChanged -= OnButtonStateChanged;
        }

        public override void Reset()
        {
            _currentState = 0;

            base.Reset();

            foreach (var d in _dependenses)
            {
                d.Reset();
            }
        }

        private void OnButtonStateChanged(int state)
        {
            CurrentState = state;
        }

        public override StyleData styleData
        {
            get 
             {
                // Example: with two extended entries, state 2 reads styleDataExtended[1]; with
                // only one entry, state 2 fails the length test and falls back to the base data.
                return _currentState == 0 || styleDataExtended.Length < _currentState
                    ? _styleData 
                    : styleDataExtended[_currentState - 1];
             }
        }

        protected int CurrentState
        {
            get { return _currentState; }
            set
            {
                // The equality check also ends the push through dependents when they link back to
                // a controller already in this state.
                if (_currentState == value) { return; }

                _currentState = value;

                foreach (var d in _dependenses)
                {
                    d.CurrentState = _currentState;
                }

                RefreshStyle();
            }
        }

        public override void Apply()
        {
            OnValidate();
        }

        public override void UpdateColors(ColorSet background, ColorSet text)
        {
            foreach (var s in styleDataExtended)
            {
                s.normal.background = background.normalColor;
                s.hover.background = background.hoverColor;
                s.passive.background = background.passiveColor;

                s.normal.text = text.normalColor;
                s.hover.text = text.hoverColor;
                s.passive.text = text.passiveColor;
            }

            base.UpdateColors(background, text);
        }

        protected override void OnValidate()
        {
            // Ensures the array exists so styleData can read its Length.
            if (styleDataExtended == null) { styleDataExtended = new StyleData[1]; }

            base.OnValidate();

            if (Button != null)
            {
                // Pushes the inspector-set state to the button, keeping the button in step with
                // the edited style.
                Button.CurrentState = _currentState;
            }

            foreach (var d in _dependenses)
            {
                d.CurrentState = CurrentState;
            }

            RefreshStyle();
        }
    }
}
