/*
 * Base bottom toolbar for stamps mode that shows or hides its container and a presets dropdown
 * container. Start calls the virtual Init hook so subclasses can wire their own controls.
 */
using UnityEngine;
using ui;
using ui.common;

public class StampsModeBottomToolbar : MonoBehaviour
{
    [SerializeField] iGUI.iGUIElement container;
    [SerializeField] iGUI.iGUIElement dropdownContainer;
    [SerializeField] public PresetsDropDown_DirectLink presetsDropDown;

    public iGUI.iGUIElement GestureBlockerElement
    {
        get { return container; }
    }

    virtual protected void Init(){}

    void Start()
    {
        Init();
    }

    virtual public void SetVisible(bool visible)
    {
        container.setEnabled(visible);
    }

    public void SetVisibleDropDown(bool visible)
    {
        dropdownContainer.setEnabled(visible);
        // The container's rect is refreshed after the change, so the dropdown's new enabled state
        // takes effect in its layout.
        dropdownContainer.container.refreshRect();
    }
}
