/*
 * Drives whether an iGUI element is enabled from a boolean evented property. Connect unhooks the
 * previous property before hooking the new one. A null property disables the element.
 */
using aux;
using iGUI;

namespace IGUIConnection
{
    public class VisibilityPresenter
    {
        private iGUIElement toggleGO;
        private IGetEventedProperty<bool> connection;

        public VisibilityPresenter(iGUIElement toggleGO)
        {
            this.toggleGO = toggleGO;
        }

        public void Connect(IGetEventedProperty<bool> pConnection)
        {
            if (this.connection != null)
            {
                // Unsubscribing before reassignment stops an earlier property from toggling the
                // element after a reconnect.
                this.connection.OnChanged -= SetVisible;
            }
            this.connection = pConnection;
            if (this.connection != null)
            {
                connection.SetHandlerAndRefresh(SetVisible);
            }
            else
            {
                SetVisible(false);
            }
        }

        private void SetVisible(bool value)
        {
            this.toggleGO.setEnabled(value);
        }
    }
}
