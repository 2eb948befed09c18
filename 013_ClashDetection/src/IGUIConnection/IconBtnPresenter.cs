/*
 * Binds an iGUI Area to an icon-button connection. Clicks on the area go to the connection's
 * Click. The connection's visible property drives setEnabled and its interactable property drives
 * Interactable. Connect may be called again to swap connections.
 */
using aux;
using iGUI;
using ui.common;

namespace IGUIConnection
{
    public class IconBtnPresenter
    {
        private Area btn;
        private IIconButtonConnection connection;

        public IconBtnPresenter(Area btn)
        {
            this.btn = btn;
            // The click handler is attached once and reads the current connection at click time,
            // so it keeps working after each Connect.
            this.btn.clickCallback += Btn_clickCallback;
        }

        public void Connect(IIconButtonConnection pConnection)
        {
            // Handlers come off the old connection's properties before the field is replaced, so
            // the old connection can no longer change this area.
            if (this.connection != null)
            {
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
                // With no connection the area is only disabled; its Interactable flag keeps its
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
            this.btn.Interactable = value;
        }

        private void Visible_OnChanged(bool value)
        {
            this.btn.setEnabled(value);
        }
    }
}
