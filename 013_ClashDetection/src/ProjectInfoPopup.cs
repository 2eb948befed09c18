/*
 * Shows details of one project from a VisualStateAdapter in a minimizable screen: title, preview,
 * dates, owner, license, offline readiness, data size, link preset choice and archive actions.
 * Show un-minimizes the popup, sets Adapter (which resets state and starts asynchronous requests
 * for the cache size and, for cloud projects, the link presets), and then stores the button
 * callbacks. The results arrive through property setters that only mark the popup dirty, and
 * Update redraws it once per frame while it is visible. The chosen link preset is read from and
 * written to WorkingFolderDB, keyed by the project's cloud UUID. Switching to any screen other
 * than the gallery or a message box minimizes the popup.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using ui.common;
using ui5;
using amazon.lib;
using System.Globalization;
using ralveto;
using vim;
using application.logic;
using iGUI;
using application;
using static amazon.lib.RevisionControl;
using ui.screens.gallery.mvc;
using Color = UnityEngine.Color;
using Web = amazon.lib.Web;

public sealed class ProjectInfoPopup : ui.common.Screen, IToggleConsumer
{
	[SerializeField] Area blockerElement;
	[SerializeField] Area panelElement;
	[SerializeField] Element closeElement;

	[Header("Preview")]
	[SerializeField] iGUIImage previewElement;
	[SerializeField] Texture defaultPreview;
	[SerializeField] Color defaultPreviewColor = Color.white;
	[SerializeField] Element openProjectElement;

	[Header("Info")]
	[SerializeField] Element titleElement;
	[SerializeField] Element typeElement;
	[SerializeField] Area cloudVersionGroup;
	[SerializeField] Element cloudVersionElement;
	[SerializeField] Area lastSyncedGroup;
	[SerializeField] Element lastSyncedElement;
	[SerializeField] Area lastModifiredGroup;
	[SerializeField] Element lastModifiredElement;
	[SerializeField] Area offlineGroup;
	[SerializeField, Space]
	Area ownerGroup;
	[SerializeField] Element ownerElement;
	[SerializeField] Area licenseGroup;
	[SerializeField] Element licenseElement;

	[Header("Update for field")]
	[SerializeField] Area updateForFieldGroup;
	[SerializeField] Area lastUpdateGroup;
	[SerializeField] Element lastUpdateForFieldElement;
	[SerializeField] Element messageElement;
	[SerializeField] Area presetProgressElement;
	[SerializeField] DynamicComboBox linkPresetCombobox;
	[SerializeField] Area updateForFieldElement;

	[Header("Data on device")]
	[SerializeField] Area deviceGroup;
	[SerializeField] Element dataSizeTitleElement;
	[SerializeField] Element dataSizeElement;
	[SerializeField] Area sizeProgressElement;
	[SerializeField] Element deleteDataElement;

	[Header("Archive")]
	[SerializeField] Area archiveGroup;
	[SerializeField] Element archiveElement;

	[Header("Spaces")]
	[SerializeField] Area offlineSpace;
	[SerializeField] Area localSpace;
	[SerializeField] Area bottomSpace;

	/// <summary>
	/// Dirty flag set by FireRepaintRequest and cleared by Update after Repaint; several setter
	/// changes in one frame cost a single redraw.
	/// </summary>
	bool doesNeedRefresh;

	private LinkPresetMediator _selectedPreset;
	private IReadOnlyCollection<INamed> _linkPresets;
	private bool _isGettingPresetsProcessActive;

	private VisualStateAdapter _adapter;
	private long _dataSize;
	private bool _isGettingSizeProcessActive;

	void Repaint()
	{
		// A cloud project counts as offline when its item is not a valid cloud item or the last
		// connection check failed; the cloud-only groups below are hidden in that case.
		bool isOffline = Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected);

		titleElement.Title = Adapter.item.Title;
		typeElement.Title = Adapter.GetProjectTypeStr();
		previewElement.image = Adapter.preview != null ? Adapter.preview : defaultPreview;
		previewElement.backgroundColor = Adapter.preview != null ? Color.white : defaultPreviewColor;

		cloudVersionGroup.enabled = Adapter.IsCloudProject && !isOffline;
		cloudVersionElement.Title = Adapter.item.IsValidCloud ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CloudModified, true, false) : string.Empty;

		lastSyncedGroup.enabled = Adapter.IsCloudProject && !isOffline;
		// DateTime.MinValue stands for "never synced" here and is shown as an empty text rather
		// than a date.
		lastSyncedElement.Title = Adapter.item.CacheLastUpdateDB != DateTime.MinValue ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CacheLastUpdateDB, true, false) : string.Empty;

		lastModifiredGroup.enabled = !Adapter.IsCloudProject && !isOffline;
		lastModifiredElement.Title = Adapter.item.HasCache ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CacheModified, true, false) : string.Empty;


		ownerGroup.enabled = Adapter.IsCloudProject && !isOffline;
		ownerElement.Title = Adapter.item.CloudOwnerFullName;

		string licenseName = licenses.LicensesHelper.LicenseName(Adapter.item.CloudLicenseId);

		licenseGroup.enabled = Adapter.IsCloudProject && !isOffline;
		licenseElement.Title = licenseName;

		offlineGroup.enabled = isOffline;
		updateForFieldGroup.enabled = Adapter.IsCacheLoadable;
		DateTime lastUpdateForFieldDateTime = Adapter.item.CacheLastLoadFull;
		bool isContainingDateLastUpdate = lastUpdateForFieldDateTime != DateTime.MinValue;
		// With no full load recorded, the message is the general description. A load before local
		// midnight today (for example, yesterday at 18:00) gives the warning to update before
		// going offline, with a red date. A load today (for example, at 08:00) gives the ready
		// text, with the time in green.
		messageElement.Title = !isContainingDateLastUpdate  ? aux.UserText.UpdateForFieldDescription:
			(lastUpdateForFieldDateTime < DateTime.Today) ?
				string.Format(aux.UserText.ProjectBeforeGoOffilineFormat, aux.UserText.DownloadForField) : aux.UserText.ReadyToGoOffline;
		lastUpdateGroup.enabled = isContainingDateLastUpdate;
		lastUpdateForFieldElement.Title =
			!isContainingDateLastUpdate ?
				string.Empty : ((lastUpdateForFieldDateTime < DateTime.Today) ?
				string.Format("<color=#CC2929>{0}</color>", string.Format(CultureInfo.InvariantCulture, aux.UserText.LastUpdateForFieldFormat, Markers2.GetDateStringNoLocalConvert(lastUpdateForFieldDateTime, true, false)))
				: string.Format("<color=#2CB92C>{0}</color>", string.Format(CultureInfo.InvariantCulture, aux.UserText.TodayUpdateForFieldFormat, Markers2.GetTimeStringNoLocalConvert(lastUpdateForFieldDateTime))));

		// Each progress element is shown while its request is pending; the size text is hidden at
		// the same time, so the placeholder zero is not shown.
		presetProgressElement.enabled = IsGettingPresetsProcessActive;
		linkPresetCombobox.Models.Value = LinkPresets;
		linkPresetCombobox.SelectedItem = SelectedPreset;

		// The device group appears for local projects, whose size is the whole project, and for
		// cloud projects whose cache can be cleared.
		deviceGroup.enabled = Adapter.IsCacheClearable || !Adapter.IsCloudProject;
		dataSizeTitleElement.Title = Adapter.IsCloudProject ? aux.UserText.GetLocalizedString("Project cache size:") : aux.UserText.GetLocalizedString("Project size:");
		dataSizeElement.enabled = !IsGettingSizeProcessActive;
		sizeProgressElement.enabled = IsGettingSizeProcessActive;
		dataSizeElement.Title = aux.TypeHelper.size2string(DataSize, 1);
		bool isLaunchBlocker = Adapter.IsBlockerLaunched;
		deleteDataElement.enabled = !isLaunchBlocker;
		deleteDataElement.Title = Adapter.IsCloudProject ? aux.UserText.GetLocalizedString("Clear cache") : aux.UserText.GetLocalizedString("Delete from device");

		// Archiving is offered only for cloud projects that can be deleted or unsubscribed, and
		// not while the blocker is launched; the Unsubscribe label wins when both apply.
		archiveGroup.enabled = Adapter.IsCloudProject && (Adapter.IsProjectDeletable || Adapter.IsProjectUnsubscribable) && !isLaunchBlocker;
		archiveElement.Title = Adapter.IsProjectUnsubscribable ? aux.UserText.GetLocalizedString("Unsubscribe") : aux.UserText.GetLocalizedString("Archive project");

		offlineSpace.enabled = isOffline;
		localSpace.enabled = !Adapter.IsCloudProject;
		bottomSpace.enabled = isOffline || !Adapter.IsCloudProject;

		// The panel and its container rects are refreshed after the groups above have been enabled
		// or disabled.
		panelElement.refreshRect();
		panelElement.container.refreshRect();
	}

	void FireRepaintRequest()
	{
		doesNeedRefresh = true;
	}

	public LinkPresetMediator SelectedPreset
	{
		get { return _selectedPreset; }
		set
		{
			// Only non-null selections are written to the database; setting null just clears the
			// field.
			if (_selectedPreset == value) return;
			_selectedPreset = value;
			if (_selectedPreset != null)
				WriteSelectedPresetMediator(Adapter.item, _selectedPreset);
		}
	}

	private static string ReadSelectedPresetId(ProjectItem item)
	{
		try
		{
			// An item without a cloud UUID, or a failed read, yields an empty id, which
			// FindMediator resolves to the default preset.
			string projectUUID = item?.CloudUUID;
			return string.IsNullOrEmpty(projectUUID) ? string.Empty : WorkingFolderDB.ReadFullCacheLinkPreset(projectUUID);
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return string.Empty;
		}

	}

	private static void WriteSelectedPresetMediator(ProjectItem item, LinkPresetMediator presetMediator)
	{
		string projectUUID = item?.CloudUUID;
		string presetMediatorGuid = presetMediator?.GUID;
		if (!string.IsNullOrEmpty(projectUUID))
		{
			// A mediator without a GUID is stored as Guid.Empty.
			Guid fullCacheLinkPreset = string.IsNullOrEmpty(presetMediatorGuid) ? Guid.Empty : new Guid(presetMediatorGuid);
			try
			{
				ResultInfo status = WorkingFolderDB.WriteFullCacheLinkPreset(projectUUID, fullCacheLinkPreset);
				if (!status.IsOk)
				{
					Debug.LogError($"error occured while saving link preset: {status}");
				}
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
			}
		}
	}

	public IReadOnlyCollection<INamed> LinkPresets
	{
		get { return _linkPresets; }
		private set
		{
			if (_linkPresets == value) return;
			_linkPresets = value;
			// The stored choice is written into the field directly, bypassing the SelectedPreset
			// setter, so reading it back does not write it to the database again.
			_selectedPreset = FindMediator(ReadSelectedPresetId(Adapter.item));
			FireRepaintRequest();
		}
	}

	private LinkPresetMediator FindMediator(string presetGUID)
	{
		// A null or empty list gives null. Otherwise the first mediator whose GUID equals the id
		// is returned, and an id that matches none, such as one for a preset that has since been
		// removed, gives LinkPresetMediator.Default.
		if (!(_linkPresets?.Count > 0))
			return null;
		foreach (var linkPreset in _linkPresets)
		{
			var linkPresetMediator = linkPreset as LinkPresetMediator;
			if (linkPresetMediator?.GUID == presetGUID)
				return linkPresetMediator;
		}
		return LinkPresetMediator.Default;
	}

	public bool IsGettingPresetsProcessActive
	{
		get { return _isGettingPresetsProcessActive; }
		set
		{
			if (_isGettingPresetsProcessActive == value) return;
			_isGettingPresetsProcessActive = value;
			FireRepaintRequest();
		}
	}

	public VisualStateAdapter Adapter
	{
		get { return _adapter; }
		set
		{
			// An equal adapter changes nothing; a different one resets the data and starts new
			// requests through UpdateData.
			if (_adapter.Equals(value)) return;
			_adapter = value;
			UpdateData();
			FireRepaintRequest();
		}
	}

	public void UpdateData()
	{
		// The preset fields are cleared directly rather than through their setters, so nothing is
		// persisted and the preset id is not read back while the presets are being reset.
		_selectedPreset = null;
		_linkPresets = null;
		DataSize = 0;
		IsGettingSizeProcessActive = false;
		IsGettingPresetsProcessActive= false;
		if (_adapter.item != null)
		{
			Action<ProjectReference, long> sizeCallback = (reference, size) =>
			{
				// A reply for a project reference other than the current adapter's is ignored, so
				// a late answer cannot overwrite the size of the project now shown.
				if (_adapter.item == null || _adapter.item.Reference != reference)
					return;
				IsGettingSizeProcessActive = false;
				DataSize = size;
			};
			// The progress flag is set before the request, so a callback that runs synchronously
			// clears it afterwards instead of being overwritten.
			IsGettingSizeProcessActive = true;
			amazon.lib.Utils.RequestProjectCacheSize(_adapter.item.Reference, sizeCallback);
			// The UUID is captured at request time so that the callback can tell whether the
			// adapter has changed since the request was made.
			string uuid = Adapter.item?.CloudUUID;
			Action<ResultInfo, List<LinkPreset>> linkPresetsCallback = (result, list) =>
			{
				// The progress flag is cleared before the staleness and error checks, so the
				// spinner also stops for stale or failed answers.
				IsGettingPresetsProcessActive = false;
				if (uuid != _adapter.item?.CloudUUID)
				{
					Debug.Log("got RequestLinkPresets answer for another project: requested " + uuid + ", current: " + _adapter.item?.CloudUUID);
					return;
				}
				if (!result.IsOk)
				{
					Debug.Log("RequestLinkPresets error: " + result + " for " + uuid);
					return;
				}
				LinkPresets = LinkPresetMediator.GeneratePresetMediators(list);
			};
			// Link presets are requested only for cloud items; local projects keep a null list and
			// no spinner.
			if (_adapter.item.IsCloud)
			{
				IsGettingPresetsProcessActive = true;
				amazon.lib.RevisionControl.RequestLinkPresets(uuid, linkPresetsCallback);
			}
		}
		// An offline cloud project whose cache cannot be cleared minimizes the popup right away,
		// so Show can end with the popup minimized.
		if (Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected) && !Adapter.IsCacheClearable)
		{
			Minimized = true;
		}

		FireRepaintRequest();
	}

	public long DataSize
	{
		get { return _dataSize; }
		set
		{
			if (_dataSize == value) return;
			_dataSize = value;
			FireRepaintRequest();
		}
	}

	public bool IsGettingSizeProcessActive
	{
		get { return _isGettingSizeProcessActive; }
		set
		{
			if (_isGettingSizeProcessActive == value) return;
			_isGettingSizeProcessActive = value;
			FireRepaintRequest();
		}
	}


	protected override void Start()
	{
		base.Start();
		// The handler argument is treated as the minimized flag: visibility is its negation.
		OriginalStateChanged += (miniized) => {
			VisibleProp.Value = !miniized;
			FireRepaintRequest();
		};
		VisibleProp.Value = Visible;
		closeElement.clickCallback += () =>
		{
			Minimized = true;
		};
		blockerElement.clickCallback += () => {};
		openProjectElement.clickCallback += () =>
		{
			_openCallback?.Invoke();
		};
		updateForFieldElement.clickCallback += () =>
		{
			_downloadCacheCallback?.Invoke();
			// A repaint follows each action callback, so the panel reflects whatever state the
			// callback changed.
			FireRepaintRequest();
		};
		deleteDataElement.clickCallback += () =>
		{
			_deleteDataCallback?.Invoke();
			FireRepaintRequest();
		};
		archiveElement.clickCallback += () =>
		{
			_removeCallback?.Invoke();
			FireRepaintRequest();
		};
		linkPresetCombobox.ItemWasClicked += item =>
		{
			// Items that are not LinkPresetMediator become null, which the setter keeps but does
			// not write to the database.
			var linkPresetMediator = item as LinkPresetMediator;
			SelectedPreset = linkPresetMediator;
		};
		InitializeHotkeys();
		IGUIMsg_VisibilityObserver.RegisterS(VisibleProp);
		IGUIMsgWithScroll_VisibilityObserver.RegisterS(VisibleProp);
	}

	void Update()
	{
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

	protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// A message box leaves the popup as it is and the gallery keeps it open; every other
		// target screen minimizes it.
		switch (to)
		{
			case ScreensEnum.MEASSAGE_BOX:
				return;

			case ScreensEnum.PROJECTS_GALLERY_SCREEN:
				break;
			default:
				Minimized = true;
				break;
		}
	}

	public static ProjectInfoPopup Instance 
	{
		get 
		{
			return Singleton<ProjectInfoPopup>.Instance;
		}
	}
	
	public static bool IsViewInstantiated
	{
		get 
		{
			return Singleton<ProjectInfoPopup>.IsInstantiated();
		}
	}

	EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
	/// <summary>
	/// The popup is shown first, then Adapter is set, which starts the data requests and may close
	/// the popup again; the callbacks are replaced last, and omitted ones become null, so their
	/// buttons do nothing.
	/// </summary>
	public void Show(VisualStateAdapter adapter, Action openCallback = null, Action downloadCacheCallback = null, Action clearDataCallback = null, Action removeCallback = null)
	{
		Minimized = false;
		Adapter = adapter;

		_openCallback = openCallback;
		_downloadCacheCallback = downloadCacheCallback;
		_deleteDataCallback = clearDataCallback;
		_removeCallback = removeCallback;
	}

	List<TriggerData> hotkeys = new List<TriggerData>();

	public void Consume(IReusableData inputData)
	{
		Strategy.Consume(inputData, hotkeys);
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log)
	{
		log.Add(UnityHelpers.FullName(this));
		TriggerData.Fill(log, hotkeys, true);
	}

	void InitializeHotkeys()
	{
		// Escape is registered as a hotkey for the close element, whose click minimizes the popup.
		hotkeys.Add(TriggerData.Generate(closeElement,
			new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
		));

		LSingleton<Input2>.Instance.RegisterMainLogic(this);
	}

	public bool IsActive
	{
		get
		{
			// Input is taken whenever the popup is not minimized, independent of the Visible check
			// in Update.
			return !Minimized;
		}
	}

	Action _openCallback;
	Action _downloadCacheCallback;
	Action _deleteDataCallback;
	Action _removeCallback;
}
