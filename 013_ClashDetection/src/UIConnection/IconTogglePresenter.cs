/*
 * Binds a ButtonToggle5 to a toggle connection. Clicks are passed to the connection's Click. The
 * visible, interactable and state properties are applied through the GameObject's active state,
 * SetInteractable and SetState. Reconnecting detaches all three handlers from the old connection
 * first.
 */
using aux;
using UnityEngine;
using ui5;

namespace UIConnection
{
    public class IconTogglePresenter
    {
        private ButtonToggle5 btn;
        private IIconToggleButtonConnection connection;

        public IconTogglePresenter(ButtonToggle5 btn)
        {
            this.btn = btn;
            // Subscribed once; the handler uses whichever connection is current.
            this.btn.clickCallback += Btn_clickCallback;
        }

        public void Connect(IIconToggleButtonConnection pConnection)
        {
            if (this.connection != null)
            {
                this.connection.visible.OnChanged -= Visible_OnChanged;
                this.connection.interactable.OnChanged -= Interactable_OnChanged;
                // The state handler must be removed too, or toggling the old connection would flip
                // this button.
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
                // Only visibility is reset when disconnecting; the toggle state and
                // interactability keep their last values.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            // A click with no connection does nothing.
            this.connection?.Click();
        }

        private void State_OnChanged(bool value)
        {
            this.btn.SetState(value);
        }

        private void Interactable_OnChanged(bool value)
        {
            this.btn.SetInteractable(value);
        }

        private void Visible_OnChanged(bool value)
        {
            this.btn.gameObject.SetActive(value);
        }
    }
}
