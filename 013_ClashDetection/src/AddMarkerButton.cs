/*
 * Add-marker button built on an iGUI Area. It passes the base class's interactable state, click
 * wiring and visibility through to that one area.
 */
using iGUI;
using ui.common;
using UnityEngine;

public class AddMarkerButton : AddMarkerButtonBase
{
    [SerializeField]
    private Area addMarker;

    public Area GetAreaForHotKey()
    {
        return addMarker;
    }

    protected override void SetSate(bool state)
    {
        addMarker.Interactable = state;
    }

    protected override void Subscribe()
    {
        addMarker.clickCallback += AddMarker;
    }

    public override void ToggleVisible(bool enabled)
    {
        addMarker.setEnabled(enabled);
    }
}
