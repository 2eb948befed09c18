/*
 * Shows a string property in a Unity Text label. The label is updated on every change of the
 * property and is hidden when no property is connected. Reconnecting unsubscribes from the
 * previous property first.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace UIConnection
{
    public class TextPresenter
    {
        private Text label;
        private IGetEventedProperty<string> connection;

        public TextPresenter(Text label)
        {
            this.label = label;
        }

        public void Connect(IGetEventedProperty<string> pConnection)
        {
            if (this.connection != null)
            {
                // Removing the old handler prevents a previous property from overwriting the label
                // later.
                this.connection.OnChanged -= SetText;
            }
            this.connection = pConnection;
            if (this.connection != null)
            {
                connection.SetHandlerAndRefresh(SetText);
            }
            // The label is active exactly when a property is attached.
            label.gameObject.SetActive(this.connection != null);
        }

        private void SetText(string value)
        {
            this.label.text = value;
        }
    }
}
