/*
 * Tracks whether the controllers help panel is open and exposes that as a read-only evented
 * property. ShowView creates or reuses the panel singleton, opens it for the active headset and
 * sets the property to true, and the panel's OnClosed event sets it back to false.
 */
using UnityEngine;
using amazon.lib;
using aux;

public class VRControllersHelpLogic
{
    private EventedProperty<bool> isViewVisibleProp = new EventedProperty<bool>();

    public IGetEventedProperty<bool> IsViewVisibleProp
    {
        get
        {
            return isViewVisibleProp;
        }
    }

    public void ShowView()
    {
        // This must be read before Instance is touched, since Instance creates the panel. The
        // closed handler is then added only on first creation, so repeated ShowView calls on the
        // same instance do not add duplicate handlers.
        bool needToOpenView = !Singleton<VRControllersHelpGUI>.IsInstantiated();
        VRControllersHelpGUI gui = Singleton<VRControllersHelpGUI>.Instance;

        if (VRManager.OculusVRForced)
            gui.ShowForOculus();
        else
            gui.ShowForHTCVive();

        isViewVisibleProp.Value = true;
        if (needToOpenView)
            gui.OnClosed += Ui_OnClosed;
    }

    public void CloseView()
    {
        // Checking IsInstantiated first keeps CloseView from creating a panel just to close it.
        if (Singleton<VRControllersHelpGUI>.IsInstantiated())
            Singleton<VRControllersHelpGUI>.Instance.Close();
    }

    private void Ui_OnClosed()
    {
        isViewVisibleProp.Value = false;
    }
}
