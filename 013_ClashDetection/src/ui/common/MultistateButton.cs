/*
 * Element that holds an integer state and reports each change through CurrentStateChanged; the
 * State class gives the numbers readable names, several of them sharing one value.
 */
using System;
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    public class MultistateButton : Element
    {
        /// <summary>
        /// The state numbers under their callers' names: 0 is normal (off), 1 is on (toggled,
        /// pressed, selected), 2 is the secondary highlight.
        /// </summary>
        public static class State
        {
            public const int Normal = 0;
            public const int notToggled = 0;
            public const int Toggled = 1;
            public const int toggled = 1;
            public const int Pressed = 1;
            public const int helpPressed = 1;
            public const int Selected = 1;
            public const int SecondSelected = 2;
        }

        [SerializeField]
        private int _currentState;
        public int CurrentState
        {
            get { return _currentState; }
            set
            {
                if (_currentState == value) { return; }

                // The silent setter stores the value without the equality check or event, so the
                // event here fires once per real change.
                CurrentStateSilent = value;

                if (CurrentStateChanged != null)
                {
                    CurrentStateChanged(_currentState);
                }
            }
        }

        public virtual void Reset()
        {
            // Writes the field directly, so no CurrentStateChanged listener hears this return to
            // Normal.
            _currentState = 0;
        }

        public int CurrentStateSilent
        {
            set { _currentState = value; }
        }

        public event Action<int> CurrentStateChanged;
    }
}
