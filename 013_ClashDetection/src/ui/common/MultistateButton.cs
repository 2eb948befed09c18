using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// Holds an integer state. CurrentStateSilent and Reset change it without raising
    /// CurrentStateChanged.
    /// </summary>
    [ExecuteInEditMode]
    public class MultistateButton : Element
    {
        [SerializeField]
        private int _currentState;
        public int CurrentState
        {
            get { return _currentState; }
            set
            {
                if (_currentState == value) { return; }

                CurrentStateSilent = value;

                if (CurrentStateChanged != null)
                {
                    CurrentStateChanged(_currentState);
                }
            }
        }

        public virtual void Reset()
        {
            _currentState = 0;
        }

        public int CurrentStateSilent
        {
            set { _currentState = value; }
        }

        public event Action<int> CurrentStateChanged;
    }
}
