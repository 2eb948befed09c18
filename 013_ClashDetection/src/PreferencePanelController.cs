/*
 * Runs the settings window: a row of tab buttons picks which settings panel is shown, and the
 * chosen tab is saved to PlayerPrefs and restored on the next start. Clicking a tab only changes
 * CurrentPreferencePanelId and raises a repaint flag. Update then, while the window is visible,
 * checks the matching tab and swaps the visible panel through CurrentPanelView. Each panel is a
 * singleton controller that implements IView. A reset button asks for confirmation and then resets
 * only the settings of the current tab.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using ui.screens;
using aux;
using System;
using preferences;


[RequireComponent(typeof(Area))]
public sealed class PreferencePanelController : MonoBehaviour
{
    /// <summary>
    /// Contract for a settings panel: the controller only switches it on and off through IsVisible.
    /// </summary>
    public interface IView
    {
        bool IsVisible { get; set; }
    }

    /// <summary>
    /// The integer value of each member is also the index of its tab in preferenceTabs. For example
    /// GENERAL=0, GRAPHICS=2, IGLOO=5 and Switchback=9, so the list order in the inspector must
    /// follow this enum order.
    /// </summary>
    public enum PreferencePanelEnum
    {
        None = -1,
        GENERAL, NAVIGATION, GRAPHICS, CAMERA, IssueTracker, IGLOO, CACHE, DisplayUnits, Selection,
        Switchback
    }

    [SerializeField] Area defaultElement;
    [SerializeField] List<ToggleButton> preferenceTabs;

    /// <summary>
    /// Setting this toggles the holder Area and asks for a repaint only on a real change, so a
    /// window that is shown again picks up any tab switch made while it was hidden.
    /// </summary>
    public bool IsVisble
    {
        get { return holder.IsVisible(); }
        set
        {
            if (holder.enabled==value) return;
            holder.enabled = value;
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Repaints are deferred: many changes in one frame set this flag, and Update repaints at most
    /// once per frame and only while visible.
    /// </summary>
    bool _doesNeedRepaint = false;
    void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
    }

    void Repaint()
    {
        Repaint(CurrentPreferencePanelId);
    }

    /// <summary>
    /// Checks the side tab that matches the id, then shows that tab's panel view and hides the
    /// previous one.
    /// </summary>
    void Repaint(PreferencePanelEnum panelId)
    {
        int id = (int)panelId;
        RepaintSidePanel(id);

        IView current = GetView(panelId);
        CurrentPanelView = current;
    }

    #region main
    ///<summary>Only main-menu tabs</summary>
    void RepaintSidePanel(int id)
    {
        // The tab index is compared with the enum value. For id 2 only preferenceTabs[2] becomes
        // Checked and every other enabled tab becomes Unchecked.
        for (int i = 0; i < preferenceTabs.Count; i++)
        {
            var element = preferenceTabs[i];

            // Tabs switched off by DeactivatePanel are skipped, so their checked state is left as
            // it was.
            if (!element.enabled) continue;
            element.CurrentState = id == i ? ToggleButton.CheckedState.Checked : ToggleButton.CheckedState.Unchecked;
        }
    }

    private PreferencePanelEnum _currentPreferencePanelId = PreferencePanelEnum.None;


    IView _currentPanel;
    /// <summary>
    /// The setter hides the old view before it shows the new one. Assigning the same reference does
    /// nothing, and assigning null just hides the current view.
    /// </summary>
    public IView CurrentPanelView
    {
        get { return _currentPanel; }
        private set
        {
            if (ReferenceEquals(_currentPanel, value)) return;

            if (_currentPanel != null)
                _currentPanel.IsVisible = false;

            _currentPanel = value;

            if (_currentPanel != null) 
                _currentPanel.IsVisible = true;
        }
    }

    /// <summary>
    /// Maps a tab id to its panel singleton. None and any value outside the listed cases give null,
    /// which hides the current panel and shows nothing.
    /// </summary>
    private IView GetView(PreferencePanelEnum id)
    {
        switch (id)
        {
            case PreferencePanelEnum.GENERAL: return Singleton<GeneralSettingsController>.Instance;
            case PreferencePanelEnum.NAVIGATION: return Singleton<NavigationSettingController>.Instance;
            case PreferencePanelEnum.DisplayUnits: return Singleton<DisplayUnitsSettingController>.Instance;
            case PreferencePanelEnum.GRAPHICS: return Singleton<GraphicsSettingController>.Instance;
            case PreferencePanelEnum.CAMERA: return Singleton<CameraPreferencesController>.Instance;
            case PreferencePanelEnum.Selection: return Singleton<SelectionSettingController>.Instance;
            case PreferencePanelEnum.IssueTracker: return Singleton<BCFSettingsController>.Instance;
            case PreferencePanelEnum.IGLOO: return Singleton<IglooSettingController>.Instance;
            case PreferencePanelEnum.CACHE: return Singleton<CacheManagmentController>.Instance;
            case PreferencePanelEnum.Switchback: return Singleton<SwitchbackSettingController>.Instance;
        }

        return null;
    }

    const string CURRENT_PPREFERENCE_PANEL_KEY = "ActiveSettingsTabKey";
    
    /// <summary>
    /// The setter stores the choice in PlayerPrefs so the next start reopens the same tab, and it
    /// does nothing when the value is unchanged.
    /// </summary>
    PreferencePanelEnum CurrentPreferencePanelId
    {
        get => _currentPreferencePanelId;
        set
        {
            if (_currentPreferencePanelId == value) return;
            _currentPreferencePanelId = value;
            PlayerPrefs.SetInt(CURRENT_PPREFERENCE_PANEL_KEY, (int)_currentPreferencePanelId);
            FireRepaintRequest();
        }
    }

    #endregion

    Area holder;
    void Awake()
    {
        holder = GetComponent<Area>();
    }

    void Start()
    {
        defaultElement.clickCallback += HandleDafaultClick;

        bool iglooModeIsActive = Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive;

        // The Igloo tab only stays available while Igloo mode is active, and the Switchback tab
        // only on Windows editor or player builds.
        if (!iglooModeIsActive)
            DeactivatePanel(PreferencePanelEnum.IGLOO);

        bool isWindows = Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer;
        if (!isWindows)
            DeactivatePanel(PreferencePanelEnum.Switchback);

        for (int i = 0; i < preferenceTabs.Count; i++)
        {
            // Copies the loop index so each lambda captures its own tab index instead of the
            // shared loop variable. Clicking tab 2 then sets GRAPHICS.
            int id = i;
            preferenceTabs[i].clickCallback += () => CurrentPreferencePanelId = EnumUtil.FromInt(id, PreferencePanelEnum.GENERAL);
        }

        var defaultFallback = PreferencePanelEnum.GENERAL;
        // In Igloo mode the Igloo tab is always opened; otherwise the saved tab is read, with
        // GENERAL when no key is stored.
        int wasSavedId = iglooModeIsActive ? (int)PreferencePanelEnum.IGLOO : PlayerPrefs.GetInt(CURRENT_PPREFERENCE_PANEL_KEY, (int)defaultFallback);
        // Writes the field directly rather than through the property, so the restored value is not
        // written back to PlayerPrefs.
        _currentPreferencePanelId = EnumUtil.FromInt(wasSavedId, defaultFallback);

        FireRepaintRequest();
    }

    void Update()
    {
        // While hidden, a pending repaint stays flagged and runs as soon as the window becomes
        // visible.
        if (!IsVisble) return;


        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    void HandleDafaultClick()
    {
        // Runs only after the user answers the confirmation popup; a negative answer leaves every
        // setting untouched.
        Action<bool> confirmationAnswer = (bool ok) =>
        {
            if (!ok)
            {
                return;
            }
    
            switch (CurrentPreferencePanelId)
            {
                case PreferencePanelEnum.CAMERA:
                    Singleton<SettingsService>.Instance.ResetCamera();
                    break;
    
                case PreferencePanelEnum.GRAPHICS:
                    Singleton<SettingsService>.Instance.ResetGraphics();
                    break;

                case PreferencePanelEnum.NAVIGATION:
                    Singleton<SettingsService>.Instance.ResetInput();
                    break;

                case PreferencePanelEnum.DisplayUnits:
                    SettingsService.Instance.ResetDisplayUnits();
                    break;

                case PreferencePanelEnum.IGLOO:
                    SettingsService.Instance.ResetIgloo();
                    break;

                case PreferencePanelEnum.IssueTracker:
                    Singleton<SettingsService>.Instance.ResetIssueTracker();
                    break;

                case PreferencePanelEnum.GENERAL:
                    Singleton<SettingsService>.Instance.ResetGeneral();
                    break;

                // The cache tab restores its state through its own controller rather than through
                // SettingsService.
                case PreferencePanelEnum.CACHE:
                    Singleton<CacheManagmentController>.Instance.Restore();
                    break;

                case PreferencePanelEnum.Selection:
                    SettingsService.Instance.ResetSelection();
                    break;

                case PreferencePanelEnum.Switchback:
                    SettingsService.Instance.ResetSwitchback();
                    break;
            }
        };

        // Indexes the tabs by the enum value, which depends on the list order matching
        // PreferencePanelEnum. The tab title is localized and inserted into the confirmation text.
        string currentTabTitle = preferenceTabs [(int)CurrentPreferencePanelId].Title;

        var sharedLocalization = Daltalia.Localization.LocalizationImpl.Instance;
        string message = string.Format(
                UserText.resetSettingsConfirmation, sharedLocalization.Localize(currentTabTitle));

        MessageBoxPopup.Instance.ShowConfirmation(message, confirmationAnswer);
    }

    #region Helpers
    /// <summary>
    /// Switches off one tab button. None and ids outside the list are ignored, and a repaint is
    /// requested so the tab row is redrawn.
    /// </summary>
    void DeactivatePanel(PreferencePanelEnum panelId)
    {
        if (panelId == PreferencePanelEnum.None) return;
        int id = (int)panelId;
        if (id < 0 || id >= preferenceTabs.Count) return;

        preferenceTabs[id].enabled = false;

        FireRepaintRequest();
    }

    #endregion

}
