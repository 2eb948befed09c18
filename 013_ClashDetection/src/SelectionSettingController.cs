/*
 * Binds the Selection settings panel to three settings values: a combo box for the selection
 * resolution and two toggles. Clicks write straight into SettingsService.CurrentSettings. Each
 * value's OnChanged event only sets a repaint flag, so the widgets follow changes from any source.
 * Update copies the current values into the widgets at most once per frame, and only while the
 * panel is visible.
 */
using UnityEngine;
using aux;
using ui.common;
using vim;

[RequireComponent(typeof(Area))]
public sealed class SelectionSettingController : MonoBehaviour, PreferencePanelController.IView
{
    [SerializeField] ExpandableComboBox selectionComboBox;
    [Space()]
    [SerializeField] ToggleButton clickableTransparentObjectsElement;
    [SerializeField] ToggleButton clickableWidget3DXYZ;

    bool doesNeedRepaint = false;
    Area holder;

    /// <summary>
    /// PreferencePanelController drives this; a change of visibility flags a repaint so the widgets
    /// are refreshed when the panel is shown.
    /// </summary>
    public bool IsVisible
    {
        get { return holder.IsVisible(); }
        set
        {
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    public void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    /// <summary>
    /// Pushes the settings values into the widgets; the toggles get state 1 when the setting is
    /// true and 0 when it is false.
    /// </summary>
    void Repaint()
    {
        selectionComboBox.Items.SelectedItem = (long)SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
        clickableTransparentObjectsElement.CurrentState =
                    SettingsService.Instance.CurrentSettings.clickTransparent.Value ?
                    1 : 0;
        clickableWidget3DXYZ.CurrentState =
            SettingsService.Instance.CurrentSettings.widget3dXYZ.Value ?
                1 : 0;
    }

    void Awake()
    {
        holder = GetComponent<Area>();
    }

    void Start()
    {
        selectionComboBox.Items.OnItemWasClicked += selectedId =>
        {
            var oldValue = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
            // The clicked item id is turned back into the enum, with the default selection
            // resolution passed as the fallback.
            var newValue = EnumUtil.FromInt((int)selectedId, SelectionResolver.DEFAULT_SELECTON_RESOLUTION);
            bool changed = oldValue != newValue;
            // The value is written on every click, but a statistics entry is recorded only when
            // the resolution actually changed.
            SettingsService.Instance.CurrentSettings.SelectionResolution.Value = newValue;
            if (changed)
            {
                Statistics.AddStat(StatActionType.SELECTION_OPTION_CHANGED, "value", newValue.ToString());
            }
        };
        // Each click flips the boolean setting, and the widget updates through the OnChanged
        // subscription below rather than directly.
        clickableTransparentObjectsElement.clickCallback += () => SettingsService.Instance.CurrentSettings.clickTransparent.Value = !SettingsService.Instance.CurrentSettings.clickTransparent.Value;
        clickableWidget3DXYZ.clickCallback += () => SettingsService.Instance.CurrentSettings.widget3dXYZ.Value = !SettingsService.Instance.CurrentSettings.widget3dXYZ.Value;

        SettingsService.Instance.CurrentSettings.SelectionResolution.OnChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.clickTransparent.OnChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.widget3dXYZ.OnChanged += value => FireRepaintRequest();

        FireRepaintRequest();
    }

    void Update()
    {
        if (!IsVisible) return;


        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }
}
