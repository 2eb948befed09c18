/*
 * Binds an iGUI ToggleButton to a toggle connection. Clicks are forwarded to the connection's
 * Click. The connection's visible, interactable and state properties are mirrored onto setEnabled,
 * Interactable and CurrentState. Connect detaches from the previous connection before attaching to
 * the new one.
 */
using aux;
using iGUI;
using ui.common;

namespace IGUIConnection
{
    public class IconTogglePresenter
    {
        private ToggleButton btn;
        private IIconToggleButtonConnection connection;

        public IconTogglePresenter(ToggleButton btn)
        {
            this.btn = btn;
            this.btn.clickCallback += Btn_clickCallback;
        }

        public void Connect(IIconToggleButtonConnection pConnection)
        {
            // All three handlers are removed from the old connection first; a missed one would let
            // a stale connection keep updating this button.
            if (this.connection != null)
            {
                this.connection.visible.OnChanged -= Visible_OnChanged;
                this.connection.interactable.OnChanged -= Interactable_OnChanged;
                this.connection.state.OnChanged -= State_OnChanged;
            }
            this.connection = pConnection;
            if (this.connection != null)
            {
                connection.visible.SetHandlerAndRefresh(Visible_OnChanged);
                connection.interactable.SetHandlerAndRefresh(Interactable_OnChanged);
                connection.state.SetHandlerAndRefresh(State_OnChanged);
            }
            else
            {
                // Passing null hides the button; the interactable flag and the toggle state are
                // left untouched.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            // The click only reaches the current connection; it does nothing while no connection
            // is set.
            this.connection?.Click();
        }

        private void State_OnChanged(bool value)
        {
            // Maps the boolean state to the button's state index: true gives 1, false gives 0.
            this.btn.CurrentState = value ? 1 : 0;
        }

        private void Interactable_OnChanged(bool value)
        {
            this.btn.Interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            this.btn.setEnabled(value);
        }
    }
}
