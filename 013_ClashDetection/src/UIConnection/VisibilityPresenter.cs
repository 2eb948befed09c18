/*
 * Drives a ToggleActive5 from a boolean evented property. Each change is passed to SetState.
 * Connect detaches from any earlier property, and passing null sets the state to false.
 */
using aux;
using UnityEngine;
using ui5;

namespace UIConnection
{
    public class VisibilityPresenter
    {
        private ToggleActive5 toggleGO;
        private IGetEventedProperty<bool> connection;

        public VisibilityPresenter(ToggleActive5 toggleGO)
        {
            this.toggleGO = toggleGO;
        }

        public void Connect(IGetEventedProperty<bool> pConnection)
        {
            if (this.connection != null)
            {
                // Unsubscribe before swapping so an earlier property cannot change the toggle
                // afterwards.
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
            this.toggleGO.SetState(value);
        }
    }
}
