/*
 * Holds one shared set of observable boolean flags for UI state: connectivity, the loaded project
 * and scene, selections, project rights and integration status. The instance is reached through
 * Singleton<GlobalObservers>.Instance, and the static properties only forward to its fields, so
 * callers need no reference. Source observers are created by field initializers, and Awake calls
 * their own Awake before building composite flags from them with AllTrueProps and AnyTrueProps.
 * Those composite fields stay null until Awake has run; isAssignOrManageObjectPropertiesEnabled is
 * instead created lazily on first read. Platform flags are static and exist apart from the
 * instance.
 */
using aux;
using integration.forge;
using integration.procore;
using UnityEngine;

public class GlobalObservers : MonoBehaviour
{
	/// <summary>
	/// These composite fields are assigned only in Awake, so their static getters return null if
	/// read before it.
	/// </summary>
	AllTrueProps _canOperateWithIntegrations;
	AllTrueProps _canAttachProjectToProcore;
	AllTrueProps _canDetachProjectFromProcore;
	AllTrueProps _canAttachProjectToForge;
	AllTrueProps _canDetachProjectFromForge;
	AllTrueProps _canAddBoxShortcut;
	AllTrueProps _canRemoveBoxShortcut;
	/// <summary>
	/// Awake leaves this null; it is filled on the first read of
	/// isAssignOrManageObjectPropertiesEnabled.
	/// </summary>
	AnyTrueProps _isAssignOrManageObjectPropertiesEnabled;
	AllTrueProps _manageStampsButtonInteractableFlags;
	AllTrueProps _createIssueInteractableFlags;
	IGetEventedProperty<bool> _isCreate2dEnabled;

    ProcoreIntegrationActiveObserver _isProcoreIntegrationActive = new ProcoreIntegrationActiveObserver();
    ForgeIntegrationActiveObserver _isForgeIntegrationActive = new ForgeIntegrationActiveObserver();
    integration.procore.ProcoreRFIActiveObserver _isProcoreRFIIntegrationActive = new integration.procore.ProcoreRFIActiveObserver();
    integration.box.BoxIntegrationActiveObserver _isBoxIntegrationActive = new integration.box.BoxIntegrationActiveObserver();

    ClashExistsObserver _hasClashOperationObserver = new ClashExistsObserver();
	SelectedClashDetectionClashExistsObserver _hasSelectedCDClashObserver = new SelectedClashDetectionClashExistsObserver();
	HasSelectedClashIssueObserver _hasSelectedClashIssueObserver = new HasSelectedClashIssueObserver();
	HasSelectedIssueObserver _hasSelectedIssueObserver = new HasSelectedIssueObserver();

	/// <summary>
	/// Each static accessor below goes through this, so each read resolves the singleton again.
	/// </summary>
	static GlobalObservers instance => Singleton<GlobalObservers>.Instance;

	public static AllTrueProps canOperateWithIntegrations => instance._canOperateWithIntegrations;

	public static AllTrueProps canAttachProjectToProcore => instance._canAttachProjectToProcore;

	public static AllTrueProps canDetachProjectFromProcore => instance._canDetachProjectFromProcore;

	public static ProcoreIntegrationActiveObserver isProcoreIntegrationActive => instance._isProcoreIntegrationActive;

	public static AllTrueProps canAttachProjectToForge => instance._canAttachProjectToForge;

	public static AllTrueProps canDetachProjectFromForge => instance._canDetachProjectFromForge;

	public static ForgeIntegrationActiveObserver isForgeIntegrationActive => instance._isForgeIntegrationActive;

	public static integration.procore.ProcoreRFIActiveObserver isProcoreRFIIntegrationActive => instance._isProcoreRFIIntegrationActive;

	public static AllTrueProps canAddBoxShortcut => instance._canAddBoxShortcut;

	public static AllTrueProps canRemoveBoxShortcut => instance._canRemoveBoxShortcut;

	public static integration.box.BoxIntegrationActiveObserver isBoxIntegrationActive => instance._isBoxIntegrationActive;

	public static IGetEventedProperty<bool> hasClashOperationObserver => instance._hasClashOperationObserver;

	public static SelectedClashDetectionClashExistsObserver hasSelectedCDClashObserver => instance._hasSelectedCDClashObserver;

	public static IGetEventedProperty<bool> hasSelectedClashIssueObserver => instance._hasSelectedClashIssueObserver;

	public static IGetEventedProperty<bool> hasSelectedIssueObserver => instance._hasSelectedIssueObserver;

	/// <summary>
	/// These are static and independent of the instance, starting as false for iOS and Android.
	/// Is_Tablet is combined from these same two objects when the class is initialised.
	/// </summary>
	public static EventedPropertyGet<bool> Is_iOS = new EventedPropertyGet<bool>(false);
	public static EventedPropertyGet<bool> Is_Android = new EventedPropertyGet<bool>(false);
	public static IGetEventedProperty<bool> Is_Tablet = new AnyTrueProps(Is_iOS, Is_Android);

	/// <summary>
	/// Standalone and PC start true and Mac false; the IsPC_Standalone handler set in Awake reacts
	/// to its value.
	/// </summary>
	public static EventedPropertyGet<bool> Is_Standalone = new EventedPropertyGet<bool>(true);
	public static EventedPropertyGet<bool> IsPC_Standalone = new EventedPropertyGet<bool>(true);
	public static EventedPropertyGet<bool> IsMac_Standalone = new EventedPropertyGet<bool>(false);

	InternetConnectionObserver _isEverythingConnected = new InternetConnectionObserver();

	IsEnableImport3d _isEnableImport3d = new IsEnableImport3d();

	IsExistCads _isExistsCads = new IsExistCads();

	IsLoadedCloudProjectObserver _isLoadedCloudProject = new IsLoadedCloudProjectObserver();

	public static IGetEventedProperty<bool> isEverythingConnected => instance._isEverythingConnected;

	/// <summary>
	/// These two return a plain bool read through GetValue at call time, not the observable object,
	/// so a caller holds only a snapshot.
	/// </summary>
	public static bool isEnableImport3d => instance._isEnableImport3d.GetValue();

	public static bool isExistsCads => instance._isExistsCads.GetValue();

	public static IGetEventedProperty<bool> isLoadedCloudProject => instance._isLoadedCloudProject;

	IsLoaded3dSceneObserver _isLoaded3dScene = new IsLoaded3dSceneObserver();

	public static IGetEventedProperty<bool> isLoaded3dScene => instance._isLoaded3dScene;

	HasAny3dObjectSelected _hasAny3dObjectSelected = new HasAny3dObjectSelected();

	public static IGetEventedProperty<bool> hasAny3dObjectSelected => instance._hasAny3dObjectSelected;

	HasHideOrTransparencyOrIsolateOpeation _hasHideOrTransparencyOrIsolateOpeation = new HasHideOrTransparencyOrIsolateOpeation();

	public static IGetEventedProperty<bool> hasHideOrTransparencyOrIsolateOpeation => instance._hasHideOrTransparencyOrIsolateOpeation;

	HasAny3dObjectPostSelected _hasAny3dObjectPostSelected = new HasAny3dObjectPostSelected();

	public static IGetEventedProperty<bool> hasAny3dObjectPostSelected => instance._hasAny3dObjectPostSelected;

	IsLoadedProjectHas3dSceneObserver _isLoadedProjectHasScene = new IsLoadedProjectHas3dSceneObserver();

	public static IGetEventedProperty<bool> isLoadedProjectHasScene => instance._isLoadedProjectHasScene;

	IsProjectChangeableObserver _isChangeOperationsEnabled = new IsProjectChangeableObserver();

	public static IGetEventedProperty<bool> isChangeOperationsEnabled => instance._isChangeOperationsEnabled;

	/// <summary>
	/// Each ProjectRightsObserver is built for one vim.Marker.OP operation, and one instance per
	/// operation is kept here for all readers.
	/// </summary>
	ProjectRightsObserver _isManageStampsOperationEnabled = new ProjectRightsObserver(vim.Marker.OP.ManageStamps);

	public static IGetEventedProperty<bool> isManageStampsOperationEnabled => instance._isManageStampsOperationEnabled;

	ProjectRightsObserver _isCreateIssueOperationEnabled = new ProjectRightsObserver(vim.Marker.OP.CreateMarker);

	public static IGetEventedProperty<bool> isCreateIssueOperationEnabled => instance._isCreateIssueOperationEnabled;

	ProjectRightsObserver _isCreateTagOperationEnabled = new ProjectRightsObserver(vim.Marker.OP.CreateTag);

	public static IGetEventedProperty<bool> isCreateTagOperationEnabled => instance._isCreateTagOperationEnabled;

	ProjectRightsObserver _isManageIssueTagsAcrossProjectOperationEnabled = new ProjectRightsObserver(vim.Marker.OP.ManageIssueTagsAcrossProject);

	public static IGetEventedProperty<bool> isManageIssueTagsAcrossProjectOperationEnabled => instance._isManageIssueTagsAcrossProjectOperationEnabled;

	ProjectRightsObserver _isManageObjectPropertiesEnabled = new ProjectRightsObserver(vim.Marker.OP.ManageObjectProperties);

	public static IGetEventedProperty<bool> isManageObjectPropertiesEnabled => instance._isManageObjectPropertiesEnabled;

	ProjectRightsObserver _isAssignObjectPropertiesEnabled = new ProjectRightsObserver(vim.Marker.OP.AssignObjectProperties);

	public static IGetEventedProperty<bool> isAssignObjectPropertiesEnabled => instance._isAssignObjectPropertiesEnabled;

	/// <summary>
	/// Combines the assign and manage object-property rights observers; the ??= style assignment
	/// caches the result, so later reads reuse the same object.
	/// </summary>
	public static IGetEventedProperty<bool> isAssignOrManageObjectPropertiesEnabled => instance._isAssignOrManageObjectPropertiesEnabled ?? (instance._isAssignOrManageObjectPropertiesEnabled = new AnyTrueProps(isAssignObjectPropertiesEnabled, isManageObjectPropertiesEnabled));

	ProjectRightsObserver _isManageFavoriteAttribOperationEnabled = new ProjectRightsObserver(vim.Marker.OP.ManageFavoriteAttribs);

	public static IGetEventedProperty<bool> isManageFavoriteAttribOperationEnabled => instance._isManageFavoriteAttribOperationEnabled;


	ProjectRightsObserver _isManageAppearanceTemplatesEnabled = new ProjectRightsObserver(vim.Marker.OP.ManageAppearanceTemplates);

	public static IGetEventedProperty<bool> isManageAppearanceTemplatesEnabled => instance._isManageAppearanceTemplatesEnabled;


	public static IGetEventedProperty<bool> manageStampsInteractableFlags => instance._manageStampsButtonInteractableFlags;

	public static IGetEventedProperty<bool> createIssueInteractableFlags => instance._createIssueInteractableFlags;

    ProjectRightsObserver _isAppend2dEnabled = new ProjectRightsObserver(vim.Marker.OP.Append2d);

	public static IGetEventedProperty<bool> isEdit2dEnabled => instance._isEdit2dEnabled;

	ProjectRightsObserver _isEdit2dEnabled = new ProjectRightsObserver(vim.Marker.OP.Edit2d);


	public static IGetEventedProperty<bool> isCreate2dEnabled => instance._isCreate2dEnabled;

    RegularIssuesCreationDisabledObserver _regularIssuesCreationDisabled = new RegularIssuesCreationDisabledObserver();

    public static IGetEventedProperty<bool> regularIssuesCreationDisabled => instance._regularIssuesCreationDisabled;

    /// <summary>
    /// A writable EventedProperty, not a self-updating observer: only RefreshHasCameraProp sets it,
    /// once from Awake and again whenever that public method is called.
    /// </summary>
    EventedProperty<bool> _HasCamera = new EventedProperty<bool>();
    public static IGetEventedProperty<bool> HasCamera => instance._HasCamera;
    public static void RefreshHasCameraProp()
    {
        instance._HasCamera.Value = PhotoTaker.HasCamera();
    }

	/// <summary>
	/// Starts the source observers' subscriptions so they hold live values before the composites
	/// below are built from them.
	/// </summary>
	void Awake()
	{
		_hasSelectedIssueObserver.Awake();
		_hasSelectedCDClashObserver.Awake();
		_hasSelectedClashIssueObserver.Awake();
		_hasHideOrTransparencyOrIsolateOpeation.Awake();
		_isEverythingConnected.Awake();
		_isEnableImport3d.Awake();
		_isExistsCads.Awake();
		_isLoadedCloudProject.Awake();
		_isLoadedProjectHasScene.Awake();
		_isLoaded3dScene.Awake();
		_hasAny3dObjectSelected.Awake();
		_hasAny3dObjectPostSelected.Awake();
		_isChangeOperationsEnabled.Awake();
		_isCreateIssueOperationEnabled.Awake();
		_isManageStampsOperationEnabled.Awake();
		_isCreateTagOperationEnabled.Awake();
		_isManageIssueTagsAcrossProjectOperationEnabled.Awake();
        _isAppend2dEnabled.Awake();
        _isEdit2dEnabled.Awake();
		_isProcoreIntegrationActive.Awake();
        _isProcoreRFIIntegrationActive.Awake();
        _isForgeIntegrationActive.Awake();
        _isBoxIntegrationActive.Awake();
        _isManageFavoriteAttribOperationEnabled.Awake();
        _isAssignObjectPropertiesEnabled.Awake();
		_isManageObjectPropertiesEnabled.Awake();
        _isManageAppearanceTemplatesEnabled.Awake();

        // The composites are built only after their inputs' Awake calls above, and each field
        // stays null until its line here runs.
        _manageStampsButtonInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, _isManageStampsOperationEnabled);
		_createIssueInteractableFlags = new AllTrueProps(_isChangeOperationsEnabled, isCreateIssueOperationEnabled);
		_isCreate2dEnabled = new AnyTrueProps(_isAppend2dEnabled, _isEdit2dEnabled);

		// The shared base for integration actions combines the connection, change-permission and
		// cloud-project observers; each attach and detach flag below adds one rights observer on
		// top of it.
		_canOperateWithIntegrations = new AllTrueProps(_isEverythingConnected, _isChangeOperationsEnabled, _isLoadedCloudProject);
		// These rights observers are locals, so after Awake they are reachable only through the
		// composites that hold them.
		ProjectRightsObserver pro_rights_attach = new ProjectRightsObserver(vim.Marker.OP.AttachProjectToProcore);
		pro_rights_attach.Awake();
		ProjectRightsObserver pro_rights_detach = new ProjectRightsObserver(vim.Marker.OP.DetachProjectFromProcore);
		pro_rights_detach.Awake();
		_canAttachProjectToProcore = new AllTrueProps(_canOperateWithIntegrations, pro_rights_attach);
		_canDetachProjectFromProcore = new AllTrueProps(_canOperateWithIntegrations, pro_rights_detach);
		ProjectRightsObserver forge_rights_attach = new ProjectRightsObserver(vim.Marker.OP.AttachProjectToForge);
		forge_rights_attach.Awake();
		ProjectRightsObserver forge_rights_detach = new ProjectRightsObserver(vim.Marker.OP.DetachProjectFromForge);
		forge_rights_detach.Awake();
		_canAttachProjectToForge = new AllTrueProps(_canOperateWithIntegrations, forge_rights_attach);
		_canDetachProjectFromForge = new AllTrueProps(_canOperateWithIntegrations, forge_rights_detach);
		ProjectRightsObserver box_rights = new ProjectRightsObserver(vim.Marker.OP.ManageBoxIntegration);
		box_rights.Awake();

		ProjectRightsObserver pro_rights_attach_rfi = new ProjectRightsObserver(vim.Marker.OP.AttachProjectToProcoreRFI);
		pro_rights_attach_rfi.Awake();
		ProjectRightsObserver pro_rights_detach_rfi = new ProjectRightsObserver(vim.Marker.OP.DetachProjectFromProcoreRFI);
		pro_rights_detach_rfi.Awake();
		// Adding a Box shortcut combines the integration base and the ManageBoxIntegration right
		// with an AnyTrueProps of the Box-active observer and the Procore RFI attach right.
		// Removal mirrors this with the RFI detach right.
		_canAddBoxShortcut = new AllTrueProps(
            _canOperateWithIntegrations,
            box_rights,
            new AnyTrueProps(
                _isBoxIntegrationActive,
                pro_rights_attach_rfi));
		_canRemoveBoxShortcut = new AllTrueProps(
            _canOperateWithIntegrations,
            box_rights,
            new AnyTrueProps(
                _isBoxIntegrationActive,
                pro_rights_detach_rfi));

		// Registers a handler on the PC standalone flag: when it is true on a touch-capable
		// platform, the current EventSystem's drag threshold becomes 10 pixels, so small finger
		// movement does not start a drag.
		IsPC_Standalone.SetHandlerAndRefresh(value =>
		{
			if (value && TouchInput.TouchablePlatform)
			{
				UnityEngine.EventSystems.EventSystem.current.pixelDragThreshold = 10;
			}
		});

        // Reads camera availability once at start-up; call RefreshHasCameraProp again when that
        // may have changed.
        RefreshHasCameraProp();
    }
}
