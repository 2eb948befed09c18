/*
 * Shows a modal popup that asks the user to confirm migrating a project to a new format, and hands
 * the decision back to the caller. Show stores the item adapter, resets the checkboxes and
 * supplies the callback. Setters and state changes only raise a refresh flag. Update then rebuilds
 * all texts, dates and checkbox states in one Repaint, and only while the popup is visible.
 * Eligibility is checked inside Repaint. The user must be on Windows, have at least the CREATOR
 * license role and have the ManageProjectRights permission. If any check fails, the popup shows an
 * explanation only and hides the migration details and agreement controls.
 */
using amazon.lib;
using application.logic;
using aux;
using iGUI;
using input2;
using System;
using System.Collections.Generic;
using ui.common;
using ui.screens.gallery.mvc;
using UnityEngine;
public sealed class ConvertionDisclimerPopup : ui.common.Screen, IToggleConsumer
{
    /// <summary>
    /// Shared instance supplied by Singleton, so callers reach the popup without holding a
    /// reference.
    /// </summary>
    public static ConvertionDisclimerPopup Instance => Singleton<ConvertionDisclimerPopup>.Instance;

    /// <summary>
    /// Background tint behind the fallback preview texture; a real preview always gets white
    /// instead.
    /// </summary>
    [SerializeField] private Color defaultPreviewColor = Color.white;

    /// <summary>
    /// Archiving is on by default; Show sets it back to true each time the popup opens.
    /// </summary>
    private bool _archiveAfterMigration = true;

    [Header("Common")]
    [SerializeField] private Area blockerElement;
    [SerializeField] private Element closeElement;

    [Header("Preview")]
    [SerializeField] private iGUIImage previewElement;
    [SerializeField] private Texture defaultPreview;

    [Header("Details")]
    [SerializeField] private Element typeElement;
    [SerializeField] private Element publishedDateElement;
    [SerializeField] private Element lastSyncedElement;

    [Header("Info")]
    [SerializeField] private Area columnArea;
    [SerializeField] private Element titleElement;
    [Space]
    [SerializeField] private Element text1Element;
    [Space]
    [SerializeField] private Area bulletsGrooup;
    [SerializeField] private Element row1Element;
    [SerializeField] private Element row2Element;
    [SerializeField] private Element row3Element;
    [SerializeField] private Element row4Element;
    [SerializeField] private Element row5Element;
    [Space]
    [SerializeField] private Element text3Element;

    [Header("Agreement")]
    [SerializeField] private Area agreementGroup;
    [SerializeField] private ToggleButton archiveCheckbox;
    [SerializeField] private ToggleButton agreementCheckbox;
    [SerializeField] private Element convertButton;
    private bool _hasAgreementBeenSigned;

    /// <summary>
    /// Mirrors "not minimized" and is registered with both message visibility observers in Start.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    List<TriggerData> hotkeys = new List<TriggerData>();
    /// <summary>
    /// Set by FireRepaintRequest and cleared by Update once Repaint has run, so many changes in one
    /// frame cost one repaint.
    /// </summary>
    private bool doesNeedRefresh;
    /// <summary>
    /// Migration callback from Show; its argument is true when the archive box is unticked.
    /// </summary>
    private Action<bool> _convertAction;
    private VisualStateAdapter _adapter;

    #region Repaint

    /// <summary>
    /// Rebuilds every visible field from Adapter and the two checkbox flags; it is called only from
    /// Update.
    /// </summary>
    private void Repaint()
    {
        titleElement.Title = Adapter.item?.Title ?? string.Empty;
        typeElement.Title = Adapter.GetProjectTypeStr() ?? string.Empty;
        previewElement.image = Adapter.preview ?? defaultPreview;
        previewElement.backgroundColor = Adapter.preview != null ? Color.white : defaultPreviewColor;
        // The published date is filled only for items whose cloud data is valid; otherwise the
        // field is blank.
        publishedDateElement.Title = Adapter.item?.IsValidCloud ?? false ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CloudModified) : string.Empty;
        // DateTime.MinValue means there is no sync time, so that case shows an empty string.
        lastSyncedElement.Title = Adapter.item != null && Adapter.item.CacheLastUpdateDB != DateTime.MinValue ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CacheLastUpdateDB) : string.Empty;

        // Despite its name, this flag ends up meaning "migration allowed": any failed check below
        // sets it back to false.
        var isConvertionComplete = Adapter.item != null;
        if (isConvertionComplete)
        {
            // Roles are compared by their integer values, so any role numbered below CREATOR
            // blocks migration.
            if ((int)Adapter.item.CloudLicenseRole < (int)vim.UserInfo.UserRole.CREATOR)
            {
                Debug.Log($"Convert425 disabled. LicRole: {Adapter.item.CloudLicenseRole}");
                isConvertionComplete = false;
            }
            else
            {
                // The cache is cleared first so the permission check uses freshly fetched project
                // info.
                amazon.lib.RevisionControl.ClearProjectInfoCache();
                var result = amazon.lib.RevisionControl.GetProjectInfo(Adapter.item.Reference, out var projectInfo);
                if (result.IsOk && projectInfo != null)
                {
                    // Comparing with != true also treats missing permissions (null) as not having
                    // the right.
                    if (projectInfo.Permisions?.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.ManageProjectRights) != true)
                    {
                        Debug.Log($"Convert425 disabled. No ManageProjectRights");
                        isConvertionComplete = false;
                    }
                }
                else
                {
                    Debug.Log($"Convert425 disabled. GetProjectInfo.res: {result.ToString()}");
                    isConvertionComplete = false;
                }
            }
        }
        // Both the platform and the checks above must pass; every later enable and disable keys
        // off this one value.
        var isWindows = (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            && isConvertionComplete;

        var text1 = isWindows
            ? UserText.GetLocalizedString("In order to work with this project in Evvirel 5 it will be necessary to migrate it to a new format.\r\n\r\nThe migration will create a new project in the V5 format and will replicate the settings and data from the current V4 project, with the exception of:")
            : UserText.GetLocalizedString("In order to work with this project in Evvirel 5 it will be necessary to migrate it to a new format.\r\n\r\nProject migration can be done by license administrators, or by project administrators/owners that have Content Creator role in the license. Migration is possible on Windows only.\r\n\r\nRight now you can open this project in Evvirel 4 only.");
        text1Element.Title = text1;

        // The migration bullets, closing advice and agreement group are shown only in the allowed
        // case, so the others just see the explanation text.
        bulletsGrooup.enabled = isWindows;
        text3Element.enabled = isWindows;
        if (isWindows)
        {
            row1Element.Title = UserText.GetLocalizedString("3D Scenes - these will not be transferred and will need to be re-exported in V5");
            row2Element.Title = UserText.GetLocalizedString("2D Sheet (non-integration) version history - Only the latest version will be transferred into V5");
            row3Element.Title = UserText.GetLocalizedString("Export Settings (manual and scheduled) - it will be necessary to reconfigure these in the software where the export it processed from");
            row4Element.Title = UserText.GetLocalizedString("Viewpoints - will not be transferred to V5 and will need to be re-created/re-exported");
            row5Element.Title = UserText.GetLocalizedString("Procore RFI connection - migrated issues won't retain their connection to Procore RFI module and will have to be re-attached to RFIs manually if needed. It is not possible to attach issues to closed RFIs due to current limitations");

            text3Element.Title = UserText.GetLocalizedString("We recommend migrating from V4 to V5 out of regular office hours in order to reduce the impact and downtime for the project team.It is also advised to communicate with the project team that this is happening beforehand as they will need to have Evvirel 5 installed to continue working in the project.\r\n\r\nIf you have any questions please contact the Evvirel Support Team");
        }

        agreementGroup.enabled = isWindows;
        archiveCheckbox.CurrentState = ArchiveAfterMigration ? 1 : 0;
        agreementCheckbox.CurrentState = HasAgreementBeenSigned ? 1 : 0;
        // The convert button stays passive until the agreement box is ticked.
        convertButton.Passive = !HasAgreementBeenSigned;

        // Called after the groups are enabled or disabled so the column layout fits the new
        // content.
        columnArea.refreshRect();
    }
    #endregion

    public VisualStateAdapter Adapter
    {
        get => _adapter;
        set
        {
            // Assigning an equal adapter does not request a repaint.
            if (_adapter.Equals(value))
            {
                return;
            }
            _adapter = value;
            FireRepaintRequest();
        }
    }
    public bool HasAgreementBeenSigned
    {
        get => _hasAgreementBeenSigned;
        set
        {
            if(_hasAgreementBeenSigned == value)
            {
                return;
            }
            _hasAgreementBeenSigned = value;
            FireRepaintRequest();
        }
    }
    public bool ArchiveAfterMigration
    {
        get => _archiveAfterMigration;
        set
        {
            if(_archiveAfterMigration == value)
            {
                return;
            }
            _archiveAfterMigration = value;
            FireRepaintRequest();
        }
    }

    protected override void Start()
    {
        base.Start();

        // The popup counts as visible exactly when it is not minimized, and every change of that
        // state schedules a repaint.
        OriginalStateChanged += miniized =>
        {
            VisibleProp.Value = !miniized;
            FireRepaintRequest();
        };

        VisibleProp.Value = Visible;

        //callbacks
        archiveCheckbox.clickCallback += () =>
        {
            ArchiveAfterMigration = !ArchiveAfterMigration;
        };
        agreementCheckbox.clickCallback += () =>
        {
            HasAgreementBeenSigned = !HasAgreementBeenSigned;
        };
        // Closes the popup before invoking the callback. The archive flag is inverted: with
        // archiving ticked, the callback receives false.
        convertButton.clickCallback += () =>
        {
            Statistics.AddStat(vim.StatActionType.C5_ConvertionDisclimer_Accepted);
            Minimized = true;
            var convertWithoutArchive = !ArchiveAfterMigration;
            _convertAction?.Invoke(convertWithoutArchive);
        };
        closeElement.clickCallback += () =>
        {
            Minimized = true;
        };
        blockerElement.clickCallback += () =>
        {
            //do nothing, just block the click
        };

        InitializeHotkeys();

        IGUIMsg_VisibilityObserver.RegisterS(VisibleProp);
        IGUIMsgWithScroll_VisibilityObserver.RegisterS(VisibleProp);
    }

    private void Update()
    {
        // While hidden, the refresh flag stays set, so the first visible frame repaints with the
        // latest state.
        if (!Visible)
        {
            return;
        }

        if (doesNeedRefresh)
        {
            Repaint();
            doesNeedRefresh = false;
        }
    }
    void FireRepaintRequest() => doesNeedRefresh = true;

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // The popup stays open when a message box or the projects gallery comes up, and minimizes
        // for any other target screen.
        if (to == ScreensEnum.MEASSAGE_BOX)
        {
            return;
        }
        if (to != ScreensEnum.PROJECTS_GALLERY_SCREEN)
        {
            Minimized = true;
        }
    }
    /// <summary>
    /// Writes the backing fields directly, so the resets themselves request no repaint; a repaint
    /// comes from the Adapter setter when the adapter differs.
    /// </summary>
    public void Show(VisualStateAdapter adapter, Action<bool> convertAction)
    {
        _hasAgreementBeenSigned = false;
        _archiveAfterMigration = true;
        Adapter = adapter;
        Minimized = false;
        _convertAction = convertAction;
    }
    public void Consume(IReusableData inputData)
    {
        // The popup's own hotkeys are matched first, and then ConsumeAllData is called on the
        // whole input.
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }
    public void Fill(Input2Log log)
    {
        log.Add(this.FullName());
        TriggerData.Fill(log, hotkeys, true);
    }
    private void InitializeHotkeys()
    {
        // Escape is tied to the close element, so pressing it minimizes the popup like the close
        // button.
        hotkeys.Add(TriggerData.Generate(closeElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }
    public bool IsActive => !Minimized;

}
