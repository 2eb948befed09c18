/*
 * Adds a halftone toggle to the bottom toolbar in 2D stamps mode. The toggle is wired in Init and
 * flips the Halftone2dMode setting. The toggle's displayed state is resynced from that setting
 * whenever the toolbar or the toggle becomes visible.
 */
using UnityEngine;
using ui;
using ui.common;
using aux;

public class StampsModeBottomToolbar2D : StampsModeBottomToolbar
{
    [SerializeField] ToggleButton halftone2dModeToggle;
    settings.Paramerters Settings { get { return Singleton<SettingsService>.Instance.CurrentSettings; } }

    protected override void Init()
    {
        base.Init();
        halftone2dModeToggle.clickCallback += Halftone2dModeToggle_clickCallback;
    }

    public override void SetVisible(bool visible)
    {
        base.SetVisible(visible);
        // The toggle is resynced only when it will be seen, which means both the toolbar and the
        // toggle are enabled.
        if (visible && halftone2dModeToggle.enabled)
            RefreshHalftone2dMode();
    }

    public void SetVisibleHalftone(bool value)
    {
        // Nothing happens when the requested state matches the current one; a real change
        // refreshes the layout and, when showing, the toggle state.
        if (value != halftone2dModeToggle.enabled)
        {
            halftone2dModeToggle.setEnabled(value);
            halftone2dModeToggle.container.refreshRect();
            if (value)
                RefreshHalftone2dMode();
        }
    }

    private void Halftone2dModeToggle_clickCallback()
    {
        // Flips the setting, updates the toggle, and records a statistic only when halftone is
        // switched on.
        Settings.Halftone2dMode.Value = !Settings.Halftone2dMode.Value;
        RefreshHalftone2dMode();
        if (Settings.Halftone2dMode.Value)
            Statistics.AddStat(vim.StatActionType.Halftone2dModeActivated);
    }

    void RefreshHalftone2dMode()
    {
        // true maps to toggle state 1 and false to state 0.
        halftone2dModeToggle.CurrentState = (Settings.Halftone2dMode.Value ? 1 : 0);
    }
}
