/*
 * Keeps three Igloo controls in step with their sources. The controller choice and follow-rotation
 * flag live on the ViewerIglooControllerBridge singleton, and the field-of-view choice lives in
 * SettingsService current settings. Clicks write those sources, their change events only set a
 * repaint flag, and Update redraws once per frame while the panel's Area is visible.
 */
using ui.common;
using UnityEngine;
using static aux.EnumUtil;
using static ViewerIglooControllerBridge;

[RequireComponent(typeof(ui.common.Area))]
public sealed class IglooSettingController : MonoBehaviour, PreferencePanelController.IView
{
    [SerializeField]
    private ExpandableComboBox controllerComboBox = null;

    [SerializeField]
    private ToggleButton followRotationElement = null;

    [SerializeField]
    private ExpandableComboBox fovComboBox = null;
    

    private bool doesNeedRepaint = false;
    private Area holder = null;

    public bool IsVisible
    {
        get
        {
            return iGUIHelper.IsVisible(holder);
        }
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

    private void Repaint()
    {
        // Combo box indices are the enum values cast to int; Start maps clicked indices back
        // through FromInt.
        controllerComboBox.Items.SelectedItem = (int)aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooController;
        followRotationElement.CurrentState = aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooFollowRotation ? 1 : 0;
        fovComboBox.Items.SelectedItem = (int) SettingsService.Instance.CurrentSettings.IglooWide;
    }

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    private void Start()
    {
        this.controllerComboBox.Items.OnItemWasClicked += id =>
        {
            // The index becomes the controller enum, with ViewerControler as the fallback passed
            // to FromInt.
            aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooController = FromInt((int)id, state.ViewerControler);
        };

        followRotationElement.clickCallback += () =>
        {
            aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooFollowRotation = !aux.Singleton<ViewerIglooControllerBridge>.Instance.IglooFollowRotation;
        };

        // The index becomes IglooFOV, with Standard as the fallback.
        fovComboBox.Items.OnItemWasClicked += id =>
        {
            SettingsService.Instance.CurrentSettings.IglooWide = FromInt((int)id, settings.IglooFOV.Standard);
        };

        aux.Singleton<ViewerIglooControllerBridge>.Instance.OnIglooControllerChanged += value => FireRepaintRequest();
        aux.Singleton<ViewerIglooControllerBridge>.Instance.OnIglooFollowRotationChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.OnIglooWideChanged += FireRepaintRequest;

        FireRepaintRequest();
    }

    /// <summary>
    /// Repaint requests made while the panel is hidden stay pending until it is visible.
    /// </summary>
    private void Update()
    {
        if (!IsVisible)
            return;

        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }
}
