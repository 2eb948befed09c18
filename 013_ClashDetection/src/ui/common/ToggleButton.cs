/*
 * Treats a multistate button as a two-state switch in which state 1 is on and every other state
 * counts as off.
 */
namespace ui.common
{
    public class ToggleButton : MultistateButton
    {
        /// <summary>
        /// The states under the names the settings controllers use: 1 is on.
        /// </summary>
        public static class CheckedState
        {
            public const int Unchecked = 0;
            public const int Checked = 1;
        }

        public void On()
        {
            CurrentState = 1;
        }

        public void Off()
        {
            CurrentState = 0;
        }

        /// <summary>
        /// From any state other than 1, Toggle switches to 1.
        /// </summary>
        public void Toggle()
        {
            if (IsOn)
                Off();
            else
                On();
        }

        public bool IsOn
        {
            get { return this.CurrentState == 1; }
        }

        public bool IsOff
        {
            get { return !IsOn; }
        }
    }
}
