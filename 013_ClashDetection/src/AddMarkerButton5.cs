/*
 * Add-marker button built on a Unity UI Button. Interactable state maps to Button.interactable,
 * clicks to onClick, and visibility to activating the button's GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddMarkerButton5 : AddMarkerButtonBase
{
    [SerializeField]
    private Button addMarker;

    public Button GetAreaForHotKey()
    {
        return addMarker;
    }

    protected override void SetSate(bool state)
    {
        addMarker.interactable = state;
    }

    protected override void Subscribe()
    {
        addMarker.onClick.AddListener(AddMarker);
    }

    public override void ToggleVisible(bool enabled)
    {
        addMarker.gameObject.SetActive(enabled);
    }
}
