/*
 * Keeps a toggle button in step with the smooth camera teleportation setting. A click flips the
 * setting, and the setting's change event only flags a repaint. Update then sets the checked state
 * while the button is visible.
 */
using UnityEngine;
using ui.common;

[RequireComponent(typeof(ToggleButton))]
internal sealed class SmoothCameraTeleportationController : MonoBehaviour
{
    ToggleButton owner;
    bool doesNeedRepaint = false;

    void Start()
    {
        owner = GetComponent<ToggleButton>();

        owner.clickCallback += () => SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled = !SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled;

        SettingsService.Instance.CurrentSettings.OnSmoothCameraTeleportationOptionWasChanged += FireRepaintRequest;

        FireRepaintRequest();
    }

    void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    void Update()
    {
        if (!iGUIHelper.IsVisible(owner)) return;


        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }

    void Repaint()
    {
        owner.CurrentState = SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled ? ToggleButton.CheckedState.Checked : ToggleButton.CheckedState.Unchecked;
    }
}
