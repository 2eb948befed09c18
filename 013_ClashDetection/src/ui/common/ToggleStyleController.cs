/*
 * Extends StyleController with a second style data set for the on state and keeps a list of
 * dependent controllers in step. The state integer picks the data set through the styleData
 * override. Changes to the state or to the interactive area are pushed to every dependent before
 * redrawing. In play mode the state follows the button's CurrentStateChanged from Start; on
 * inspector edits, OnValidate pushes the serialized state to the button instead.
 */
using iGUI;
using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    public class ToggleStyleController : StyleController
    {
        /// <summary>
        /// Null when the area is not a ToggleButton; state syncing with the button then does
        /// nothing.
        /// </summary>
        private ToggleButton Button
        {
            get { return InteractiveArea as ToggleButton; }
        }

        [SerializeField]
        public StyleData _styleData1;

        [SerializeField]
        private List<ToggleStyleController> _dependenses;

        [SerializeField]
        private int _currentState;

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void Start()
        {
            base.Start();
            if (this.Button != null)
            {
                this.CurrentState = Button.CurrentState;
                Button.CurrentStateChanged += (state) =>
                {
                    this.CurrentState = state;
                };
            }

            RefreshStyle();
        }

        public override Area InteractiveArea
        {
            get
            {
                return InteractiveAreaSilence;
            }

            set
            {
                if (InteractiveAreaSilence == value)
                {
                    return;
                }

                InteractiveAreaSilence = value;

                foreach (ToggleStyleController cont in _dependenses)
                {
                    cont.InteractiveArea = value;
                }

                RefreshStyle();
            }
        }

        /// <summary>
        /// Clears the state field directly, bypassing the setter, so base.Reset draws the off data;
        /// the dependents reset themselves afterwards.
        /// </summary>
        public override void Reset()
        {
            _currentState = 0;
            base.Reset();
            foreach (ToggleStyleController cont in _dependenses)
            {
                cont.Reset();
            }
        }

        public override StyleData styleData
        {
            // Zero selects the off data; any other state selects _styleData1.
            get { return CurrentState == 0 ? _styleData : _styleData1; }
        }

        protected int CurrentState
        {
            get { return _currentState; }
            set
            {
                // Stops propagation when the value is already set, so dependents that loop back do
                // not propagate or redraw again.
                if (_currentState == value)
                {
                    return;
                }

                _currentState = value;

                foreach (ToggleStyleController cont in _dependenses)
                {
                    cont.CurrentState = _currentState;
                }

                RefreshStyle();
            }
        }

        public override void Apply()
        {
            OnValidate();
        }

        /// <summary>
        /// Gives both states the same colors; the base call writes the off data and redraws.
        /// </summary>
        public override void UpdateColors(ColorSet background, ColorSet text)
        {
            _styleData1.normal.background = background.normalColor;
            _styleData1.hover.background = background.hoverColor;
            _styleData1.passive.background = background.passiveColor;

            _styleData1.normal.text = text.normalColor;
            _styleData1.hover.text = text.hoverColor;
            _styleData1.passive.text = text.passiveColor;

            base.UpdateColors(background, text);
        }

        /// <summary>
        /// Writes the on colors here and the off colors through the base overload, which also
        /// redraws.
        /// </summary>
        public void UpdateColors(ColorSet backgroundOff,
            ColorSet textOff,
            ColorSet backgroundOn,
            ColorSet textOn)
        {
            _styleData1.normal.background = backgroundOn.normalColor;
            _styleData1.hover.background = backgroundOn.hoverColor;
            _styleData1.passive.background = backgroundOn.passiveColor;

            _styleData1.normal.text = textOn.normalColor;
            _styleData1.hover.text = textOn.hoverColor;
            _styleData1.passive.text = textOn.passiveColor;

            base.UpdateColors(backgroundOff, textOff);
        }

        protected override void OnValidate()
        {
            if (_styleData1 == null)
            {
                _styleData1 = new StyleData();
            }

            base.OnValidate();

            if (Button != null)
            {
                Button.CurrentState = CurrentState;
            }

            foreach (ToggleStyleController cont in _dependenses)
            {
                cont.CurrentState = CurrentState;
            }

            RefreshStyle();
        }

        /// <summary>
        /// Only stores the title in both data sets; it reaches the element on the next style
        /// refresh through the base SetTitle.
        /// </summary>
        public void SetTitle(string title)
        {
            _styleData.title = title;
            _styleData1.title = title;
        }
    }
}
