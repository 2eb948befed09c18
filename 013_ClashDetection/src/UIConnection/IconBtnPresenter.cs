/*
 * Binds a Unity UI Button to an icon-button connection. onClick is forwarded to the connection's
 * Click. The visible property turns the button's GameObject on and off, and the interactable
 * property drives Button.interactable. Connect detaches from any previous connection before
 * attaching the new one.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class IconBtnPresenter
    {
        private Button btn;
        private IIconButtonConnection connection;

        public IconBtnPresenter(Button btn)
        {
            this.btn = btn;
            // The listener is added once and reads the current connection on each click.
            this.btn.onClick.AddListener(Btn_clickCallback);
        }

        public void Connect(IIconButtonConnection pConnection)
        {
            if (this.connection != null)
            {
                // Old subscriptions are removed before replacement so only the current connection
                // controls the button.
                this.connection.visible.OnChanged -= Visible_OnChanged;
                this.connection.interactable.OnChanged -= Interactable_OnChanged;
            }
            this.connection = pConnection;
            if (this.connection != null)
            {
                connection.visible.SetHandlerAndRefresh(Visible_OnChanged);
                connection.interactable.SetHandlerAndRefresh(Interactable_OnChanged);
            }
            else
            {
                // Null hides the button by deactivating its GameObject; interactable keeps its
                // last value.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback()
        {
            this.connection?.Click();
        }

        private void Interactable_OnChanged(bool value)
        {
            this.btn.interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            this.btn.gameObject.SetActive(value);
        }
    }
}
