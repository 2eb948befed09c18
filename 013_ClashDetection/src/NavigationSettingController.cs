/*
 * Shows navigation preferences from SettingsService current settings and writes user clicks back.
 * It redraws through a deferred flag: setting change events only mark a repaint, and Update
 * applies it once per frame while the panel's Area is visible. Layout and labels depend only on
 * the platform, so Start sets them once, and later repaints refresh just the toggle and combo
 * states.
 */
using ui.common;
using UnityEngine;
using static aux.EnumUtil;
using static aux.UserText;
using static TouchInput;
using static UnityEngine.RuntimePlatform;

[RequireComponent(typeof(ui.common.Area))]
public sealed class NavigationSettingController : MonoBehaviour, PreferencePanelController.IView
{
    [Header("common")]
    [SerializeField]
    private ExpandableComboBox navigationModeComboBox = null;

    [Space]
    [SerializeField]
    private ToggleButton inverseMouseElement = null;
    
    [Space]
    [SerializeField]
    private ToggleButton inverseVerticalElement = null;
    [SerializeField]
    private ToggleButton inverseHorizontalElement = null;
    [SerializeField]
    private ToggleButton leftHanderElement = null;

    [Header("Layout")]
    [SerializeField]
    private Area navigationModeGroup = null;
    [SerializeField]
    private Area standalongGroup = null;
    [SerializeField]
    private Area mobileGroup = null;
    [SerializeField]
    private Area zoomGroup = null;
    [SerializeField]
    private Area sliderGroup = null;

    [Header("Tablets elements")]
    [SerializeField]
    private Element mouseInertia = null;
    [SerializeField]
    private Element mouseSensitivity = null;
    [SerializeField]
    private Element keyboardSensitivity = null;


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

    /// <summary>
    /// Touch platforms show the mobile and zoom groups, others the standalone group. The navigation
    /// mode group shows on non-touch platforms, and also on the Windows editor and player even when
    /// touch input is available.
    /// </summary>
    private void UpdateLayout()
    {
        bool isMobile = TouchablePlatform;
        bool isDesktopMobile = Application.platform == WindowsEditor || Application.platform == WindowsPlayer;

        navigationModeGroup.enabled = !isMobile | isDesktopMobile;
        standalongGroup.enabled = !isMobile;
        mobileGroup.enabled = isMobile;
        zoomGroup.enabled = isMobile;
        // Re-lays out the holder after groups are hidden or shown.
        holder.refreshRect();
    }

    /// <summary>
    /// The same three elements get touch labels that refer to rotation and movement rather than
    /// mouse and keyboard.
    /// </summary>
    private void UpdateText()
    {
        mouseInertia.Title = TouchablePlatform ? aux.UserText.GetLocalizedString("Rotation inertia")  : aux.UserText.GetLocalizedString("Mouse inertia");
        mouseSensitivity.Title = TouchablePlatform ? aux.UserText.GetLocalizedString("Rotation sensitivity") : aux.UserText.GetLocalizedString("Mouse sensitivity");
        keyboardSensitivity.Title = TouchablePlatform ? aux.UserText.GetLocalizedString("Movement sensitivity") : aux.UserText.GetLocalizedString("Keyboard sensitivity");
    }

    public void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    private void Repaint()
    {
        // inverseMouseElement and inverseVerticalElement both show MouseInvertionVertical;
        // horizontal inversion has only its own toggle.
        navigationModeComboBox.Items.SelectedItem = (int)SettingsService.Instance.CurrentSettings.NavigationMode;
        inverseMouseElement.CurrentState = SettingsService.Instance.CurrentSettings.MouseInvertionVertical ? 1 : 0;
        inverseVerticalElement.CurrentState = SettingsService.Instance.CurrentSettings.MouseInvertionVertical ? 1 : 0;
        inverseHorizontalElement.CurrentState = SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal ? 1 : 0;
        leftHanderElement.CurrentState = SettingsService.Instance.CurrentSettings.LeftHander ? 1 : 0;
    }

    private void Awake()
    {
        holder = GetComponent<Area>();
    }
    
    private void Start()
    {
        // The clicked index becomes NavigationModeEnum, with Hybrid as the fallback passed to
        // FromInt.
        this.navigationModeComboBox.Items.OnItemWasClicked += id => SettingsService.Instance.CurrentSettings.NavigationMode = FromInt((int)id, settings.NavigationModeEnum.Hybrid);
        // The slider group is made passive while the mode list is expanded and active again when
        // it closes.
        this.navigationModeComboBox.OnExpandedChanged += value => sliderGroup.passive = value;
        
        inverseMouseElement.clickCallback += () => SettingsService.Instance.CurrentSettings.MouseInvertionVertical = !SettingsService.Instance.CurrentSettings.MouseInvertionVertical;
        inverseVerticalElement.clickCallback += () => SettingsService.Instance.CurrentSettings.MouseInvertionVertical = !SettingsService.Instance.CurrentSettings.MouseInvertionVertical;
        inverseHorizontalElement.clickCallback += () => SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal = !SettingsService.Instance.CurrentSettings.MouseInvertionHorizontal;
        leftHanderElement.clickCallback += () => SettingsService.Instance.CurrentSettings.LeftHander = !SettingsService.Instance.CurrentSettings.LeftHander;

        // These handlers only request a repaint; the toggles are redrawn in the next visible
        // Update.
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += (from, to) => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.MouseInvertionHorizontalChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.MouseInvertionVerticalChanged += value => FireRepaintRequest();
        SettingsService.Instance.CurrentSettings.LeftHanderChanged += value => FireRepaintRequest();
        // Layout and text are computed once here, not in Repaint, since they depend only on the
        // platform.
        UpdateLayout();
        UpdateText();
        FireRepaintRequest();
    }
    
    /// <summary>
    /// Pending repaints wait until the panel is visible.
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
