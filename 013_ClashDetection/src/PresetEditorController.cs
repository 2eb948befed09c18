/*
 * Drives the properties-preset editor window. It mirrors the presets held by
 * PropertiesPresetController as presenters and shows the attributes of the single selected preset
 * as property presenters, writing changes back through that controller. Controller events (add,
 * change, remove, reload) update the presenter list, while viewer and presenter events feed
 * selection, context-menu commands, import/export and rename. Edits happen in EditMode and are
 * either committed by ApplyEditing or dropped by CancelEditing; both rebuild the property list
 * from the stored preset via Selection_Refresh. While visible, the window takes all mouse and key
 * input from the 3D panels and handles drag-and-drop reordering of properties itself.
 */
using System;
using System.Collections.Generic;
using aux;
using amazon.lib;
using vim;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using input2;
using PropsHelper;
using Vector2 = UnityEngine.Vector2;

public class PresetEditorController : MonoBehaviour, IGestureHandler, IInteractableConsumer, IToggleConsumer, IConsumer
{
    #region static
    public static PresetEditorController Instance { get { return Singleton<PresetEditorController>.Instance; } }
	#endregion

    public PresetEditorSelection Selection;

    #region private variables
    /// <summary>
    /// Presenters for every preset shown in the list; its OnChange keeps the list sorted and
    /// toggles the empty-list layout.
    /// </summary>
    private EventedList<PresetEditorPresetPresenter> presetList = new EventedList<PresetEditorPresetPresenter>();
	#endregion

	/// <summary>
	/// Rows of the property list in display order: one presenter per attribute of the selected
	/// preset, followed by viewer.btnAddProp as the last element whenever a preset is shown.
	/// </summary>
	private List<IProp> drawedElementsInPropList = new List<IProp>();

	/// <summary>
	/// Preset whose attributes are currently displayed; null when zero or several presets are
	/// selected.
	/// </summary>
	private PropertiesPresetData selectedPreset;
	private SSet.IMode currentMode;

	/// <summary>
	/// Set when a reload was requested while the window was hidden, so the list is rebuilt on the
	/// next open instead.
	/// </summary>
	private bool refreshOnActivated;



	private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

	public DynamicGesturesHandler5 DropdownGestureBlocker { get; } = new DynamicGesturesHandler5();

	private List<TriggerData> triggers;

	public bool IsDragging { get { return draggedProperty != null; } }
	/// <summary>
	/// Non-null only between StartDrag and StopDrag.
	/// </summary>
	PresetEditorPropertyPresenter draggedProperty;


	private PropertiesPresetController presetController { get { return PropertiesPresetController.Instance; } }
	private Context context;
	private PresetEditorViewer viewer { get { return PresetEditorViewer.Instance; } }

	public bool IsActive { get { return VisibleProp.Value; } }

	private bool isCurrentModeEdit { get { return currentMode != null && currentMode is PresetEditor.EditMode; } }


	public Connector currentConnector { get; private set; }


	public event Action CloseWindowRequested;
	public event Action OnInteracted;


	private SelInspector.ScrollOnBorder propertiesScrollOnBorder;

	private InputWindow.Connector inputWindowConnector = new InputWindow.Connector("Properties preset editor");

    private void Awake()
    {
		// Auto-scrolls the properties scroll view while the pointer is near its border during a
		// property drag.
		propertiesScrollOnBorder = new SelInspector.ScrollOnBorder(viewer.propertiesScroll, viewer.propertiesScroll.viewport, 0.1f, false, true, 40f);
        viewer.LinkPresetList(presetList.list);
        viewer.LinkPropList(drawedElementsInPropList);

        Selection = new PresetEditorSelection(presetList.list, this);

        if (GlobalObservers.Is_Tablet.Value)
		{
			viewer.btnImport.gameObject.SetActive(false);
			viewer.btnExport.gameObject.SetActive(false);
		}

		presetController.OnPresetsReloaded += PresetsList_Refresh;
		presetController.OnCurrentPresetChanged += OnUpdateSelectedPreset;
		presetController.OnPresetSelected += OnUpdateSelectedPreset;
		presetController.OnAdd += PresetController_OnAdd;
		presetController.OnChanged += PresetController_OnChanged;
		presetController.OnRemove += PresetController_OnRemove;

		Selection.OnSelectionChanged += Selection_Refresh;

		viewer.OnApplyClicked += ApplyEditing;
		viewer.OnCancelClicked += CancelEditing;
		viewer.OnCreateNewPresetClicked += CreateNewPreset;
		viewer.OnContextMenuClicked += RefreshContextMenu;
		viewer.OnCloseBtnClicked += CloseClicked;
		viewer.OnImportBtnClicked += ImportBtnClicked;
		viewer.OnExportBtnClicked += ExportBtnClicked;
		viewer.OnCreateNewPropClicked += Viewer_CreateNewPropClicked;
        viewer.NoPresetLayoutCreatePresetBtn.onClick.AddListener(OnCreateNewPresetBtnClicked);

		context = new Context { controller = this, viewer = viewer };

		iGUIHelper.RegisterUI5Msg(VisibleProp);

        DropdownGestureBlocker.Init(GetActiveDropdownsGesturesBlockers).SetActive(true);

		presetList.OnChange += PresetList_OnChange;


		// From here on, the create and import buttons follow the global change-operations flag.
		TypeHelper.SetHandlerAndRefresh(GlobalObservers.isChangeOperationsEnabled, OnChangeOperationsEnableChanged);

		InitHotkeys();

        viewer.SetGhostSize(new Vector2(260f, 60f));


        LSingleton<Panels3D>.Instance.AddGestureBlocker(DropdownGestureBlocker, GestureHandlersBuilder.Priority.Blocker, false);
        LSingleton<Panels3D>.Instance.AddGestureBlocker(this, GestureHandlersBuilder.Priority.Blocker, true);
        LSingleton<Panels3D>.Instance.AddKeyConsumer(this);

        // Forces a full list build on the first open, since PresetsList_Refresh is skipped while
        // hidden.
        refreshOnActivated = true;
    }

    private void Update()
    {
        if(IsDragging)
        {
            // Keeps the viewer's border scrolling moving even when the mouse is still during a
            // drag.
            viewer.scrollOnBorder.Tick();
        }
    }

    public void Open(Connector connector)
	{
		currentConnector = connector;

		SetIsVisible(true);
	}

	public void CloseWithoutSaving(Connector connector)
    {
        // Only the connector that opened the window can close it this way; connectors are compared
        // by reference.
        if(currentConnector == connector)
		{
			// Unsaved edits are discarded, not applied.
			if (isCurrentModeEdit)
				CancelEditing();

			SetIsVisible(false);
		}
    }

    private void OnChangeOperationsEnableChanged(bool value)
    {
        viewer.btnCreateNewPreset.interactable = value;
        viewer.NoPresetLayoutCreatePresetBtn.interactable = value;
        viewer.btnImport.interactable = value;
    }
    private void OnCreateNewPresetBtnClicked() => CreateNewPreset();

    private void PresetList_OnChange()
    {
        viewer.NoPresetLayout.SetActive(presetList.Count == 0);

        if (presetList.Count > 0)
        {
            // Places the default preset first and orders the rest by Name with string.CompareTo.
            presetList.list.Sort((a, b) =>
            {
                if (a.IsDefault)
                    return -1;
                else if (b.IsDefault)
                    return 1;
                else
                    return a.preset.Name.CompareTo(b.preset.Name);
            });
        }
    }

    private void SetIsVisible(bool value)
    {
        if (value == false)
        {
            // Hiding also closes a rename input window that may still be open.
            currentConnector = null;
            if(inputWindowConnector != null)
            {
                inputWindowConnector.CallCloseWindow();
            }
        }
        else
        {
            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
        }

        viewer.SetIsVisible(value);
        VisibleProp.Value = value;

        //Update
        if (value)
        {
            OnInteracted?.Invoke();
            EnterToDefaultMode();

            // Rebuild deferred by PresetsList_Refresh while the window was hidden.
            if (refreshOnActivated)
            {
                refreshOnActivated = false;
                PresetsList_Refresh();
            }


            RefreshCurrentPreset();

            // Shows the globally current preset's attributes first; the selection steps below may
            // replace them.
            SetCurrentPreset(presetController.CurrentPreset);



            PresetEditorPresetPresenter selPreset = presetList.list.Find(p => p.preset.GUID == presetController.CurrentPreset.GUID);

            if (selPreset != null)
            {
                // If the current preset is in the list it becomes the selection and is scrolled
                // into view.
                ScrollToPreset(selPreset.GUID, true);
            }
            else
            {
                // Otherwise nothing is selected, so the property list is emptied.
                Selection.ClearSelection(true);
                SetCurrentPreset(null);
                viewer.presetListBuilder.ScrollToTop();
            }
        } 
    }

    private void PresetController_OnRemove(List<PropertiesPresetData> list)
    {
        bool needRefreshParams = false;

        // Blocking events lets OnChange, and the sort it triggers, fire once after the loop rather
        // than once per removal.
        presetList.SetEventIsBlocked(true);

        for (int i = 0; i < presetList.Count; i++)
        {
            if (list.Find(p => p.GUID == presetList[i].GUID) != null)
            {
                if (presetList[i].IsSelected)
                    needRefreshParams = true;

                presetList[i].Release();

                presetList.RemoveAt(i);
                // Steps back after RemoveAt so the element that shifted into slot i is checked
                // too; e.g. removing B from [A,B,C] at i=1 leaves C at 1, which is tested next.
                i--;
            }
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();

        // A removed preset was selected, so any pending edit is dropped and the selection is
        // recomputed without it.
        if (needRefreshParams)
        {
            if (isCurrentModeEdit)
                CancelEditing();

            Selection.RefreshSelection();
        }
    }

    //Сюда может прийти предресет, который в данный момент не отображается
    private void PresetController_OnChanged(List<PropertiesPresetData> list)
    {
        bool needRefreshParams = false;

        foreach (PropertiesPresetData preset in list)
        {
            PresetEditorPresetPresenter presenter = presetList.list.Find(p=>p.GUID == preset.GUID);
            // Presets without a presenter are skipped.
            if (presenter != null)
            {
                presenter.SetName(preset.Name);
                presenter.SetIsShared(preset.IsShared);

                if (presenter.IsSelected)
                    needRefreshParams = true;
            }
        }

        if(needRefreshParams)
        {
            if (isCurrentModeEdit)
                CancelEditing();

            Selection.RefreshSelection();
        }
    }

    private void PresetController_OnAdd(List<PropertiesPresetData> list)
    {
        presetList.SetEventIsBlocked(true);

        foreach (PropertiesPresetData preset in list)
        {
            SpawnPreset(preset);
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();
    }

    private void PresetsList_Refresh()
    {
        // A hidden window only flags the rebuild; SetIsVisible(true) performs it.
        if (!IsActive) {
            refreshOnActivated = true;
            return;
        }

        foreach (var v in presetList.list)
            v.Release();
        presetList.Clear();

        // Selection is cleared before new presenters exist, since the old presenters have just
        // been released.
        Selection.ClearSelection(true);

		presetList.SetEventIsBlocked(true);

        foreach (PropertiesPresetData preset in PropertiesPresetController.Instance.PresetList)
        {
            SpawnPreset(preset);
        }

        presetList.SetEventIsBlocked(false);

        viewer.SetPresetListDirty();
    }

    private PresetEditorPresetPresenter SpawnPreset(PropertiesPresetData preset)
    {
        // The presenter starts with the selection state the Selection object already holds for
        // this preset, and is flagged as default when it is the controller's DefaultPreset
        // instance.
        PresetEditorPresetPresenter presenter = new PresetEditorPresetPresenter(
            preset,
            viewer.presetPrefab,
            Selection.IsSelected(preset),
            preset == PropertiesPresetController.Instance.DefaultPreset);

        presenter.OnClick += () => Presenter_OnClick(presenter);
        presenter.OnToggleClick += () => Presenter_ToggleOnClick(presenter);
        presenter.OnRightClick += () => Presenter_OnRightClick(presenter);
        presenter.OnDoubleClick += () => Presenter_OnDoubleClick(presenter);
        presenter.OnChangedHeight += () => viewer.SetPresetListDirty();

        // Matched by GUID rather than by reference.
        presenter.IsCurrentPreset = preset.GUID == presetController.CurrentPreset.GUID;

        presetList.Add(presenter);

        return presenter;
    }

    private void Presenter_OnDoubleClick(PresetEditorPresetPresenter presenter)
    {
        PropertiesPresetController.Instance.SelectPreset(presenter.preset, true);
        Statistics.AddStat(StatActionType.PRESET_EDITOR_DOUBLE_CLICK_SET_ACTIVE);
    }

    private void Presenter_OnClick(PresetEditorPresetPresenter presenter)
    {
        Selection.Select(presenter);
    }

    private void Presenter_ToggleOnClick(PresetEditorPresetPresenter presenter)
    {
        Selection.ToggleIsSelected(presenter, true);
    }

    private void Presenter_OnRightClick(PresetEditorPresetPresenter presenter)
    {
        // Right-clicking an unselected preset selects only it; right-clicking inside an existing
        // selection keeps the whole selection for the menu.
        if (!presenter.IsSelected)
            Selection.Select(presenter);

        OpenContextMenu();
    }

    private void RefreshCurrentPreset()
    {
        if (!IsActive)
            return;

        //Update current preset
        var current = PropertiesPresetController.Instance.CurrentPreset;

        foreach (var v in presetList.list)
        {
            // Exactly the presenters whose GUID matches the controller's current preset are marked
            // current.
            v.IsCurrentPreset = v.GUID == current.GUID;
        }
    }

    private void Selection_Refresh()
    {
        if (!IsActive)
            return;

        // Commits pending edits before selectedPreset is reassigned below, so the edits land on
        // the preset that was being edited, not the newly selected one. ApplyEditing leaves edit
        // mode first, so its own call back into here does not apply twice.
        if (isCurrentModeEdit)
            ApplyEditing();

        viewer.SetSelectedCount(Selection.Count);
        viewer.BtnExportSetIsInteractable(Selection.Count != 0);
        // Properties are shown only for a single selection; any other count shows an empty
        // property list.
        if (Selection.Count == 1)
            selectedPreset = Selection.selectedPresets[0];
        else
            selectedPreset = null;

        SetCurrentPreset(selectedPreset);
    }

    private void CloseClicked()
    {
        CloseWindowRequested?.Invoke();
    }

    private void OnUpdateSelectedPreset()
    {
        RefreshCurrentPreset();


        //Find current preset
        foreach (var v in presetList.list)
        {
            // Compared by reference; renames the row of the displayed preset so it shows the
            // latest name.
            if (v.preset == selectedPreset) 
            {
                v.SetName(selectedPreset.Name);
                break;
            }
        }


        SetCurrentPreset(selectedPreset);
    }

    private void SetCurrentPreset(PropertiesPresetData preset)
    {
        selectedPreset = preset;

        // Every row, including the add-property button, is released before the list is rebuilt.
        ReleaseAllProperties();

        bool canEdit = false;
        if(preset != null)
        {
            // Editing needs change operations enabled globally and CanEditPreset to pass for this
            // preset.
            canEdit = !LoadedProject.AllChangeOperationsDisabled() && CanEditPreset(preset);


            foreach (var attrib in selectedPreset.attribs)
            {
                PresetEditorPropertyPresenter prop = SpawnPropertyPresenter(attrib, canEdit);

                drawedElementsInPropList.Add(prop);
            }

            // The add-property button goes last; Viewer_CreateNewPropClicked inserts before it.
            drawedElementsInPropList.Add(viewer.btnAddProp);
        }


        // The first flag uses a non-short-circuit OR: it is true when nothing is shown or when the
        // shown preset may be edited.
        viewer.SetHasPermissionToEdit(preset == null | canEdit, preset == presetController.DefaultPreset);

        viewer.SetPropertiesListDirty();

        // Redrawing always leaves edit mode, so any change of displayed preset ends an edit
        // session.
        EnterToDefaultMode();
	}

	private bool CanEditPreset(PropertiesPresetData preset)
    {
		if (!preset.CanBeEdited)
			return false;

		// Shared presets may only be edited by users with the ManageFavoriteAttribs project
		// permission on a non-local project; personal editable presets need no extra rights.
		bool isUserAdmin = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ManageFavoriteAttribs) && !LoadedProject.Instance.IsLocal;
		if (preset.IsShared && !isUserAdmin)
			return false;

		return true;
	}

    private PresetEditorPropertyPresenter SpawnPropertyPresenter(FavoriteAttrib.Attrib data, bool canEdit)
    {
        // A null attribute yields an empty presenter, which is how a newly added row starts.
        PresetEditorPropertyPresenter prop = new PresetEditorPropertyPresenter(data?.Get(), viewer.propertyPrefab, canEdit);
        prop.OnRemoveBtnClicked += () => PropPresenter_OnRemoveBtnClick(prop);
        prop.OnUserChangeCatOrProp += () => PropPresenter_OnUserCatOrPropChanged(prop);

        return prop;
    }

    private void PropPresenter_OnUserCatOrPropChanged(PresetEditorPropertyPresenter presenter)
    {
        presenter.GetCategory();
        PropertyData prop = presenter.GetProperty();
        // A presenter with no property chosen keeps a null attrib, and ApplyEditing skips such
        // rows.
        presenter.SetAttrib(prop == null ? null : prop.Attribute);


        EnterToEditMode();

    }

    private void PropPresenter_OnRemoveBtnClick(PresetEditorPropertyPresenter presenter)
    {
        RemoveProp(presenter);
    }

    private void ReleaseAllProperties()
    {
        foreach (IProp v in drawedElementsInPropList)
            v.Release();

        drawedElementsInPropList.Clear();
    }

    public void SelectPreset(PropertiesPresetData preset)
    {
        // The flag passed is true only for a null preset; with a null preset the Find below
        // matches nothing, so the selection simply ends up empty.
        Selection.ClearSelection(preset == null);
        var presenter = presetList.list.Find(p => preset != null && p.preset.GUID == preset.GUID);
        if (presenter != null)
            Selection.ToggleIsSelected(presenter, true, true);
    }

    private void CreateNewPreset()
    {
        Action<PropertiesPresetData> presetCallback = preset =>
        {
            // Runs once the controller has created the preset, so its presenter should already
            // exist to be selected and scrolled to.
            ScrollToPreset(preset.GUID, true);
        };
		presetController.CreateNewPreset(PropertiesPresetController.eNewSetBasedOnCaption.NONE, presetController.DefaultPreset, presetCallback);
    }

    private void ScrollToPreset(Guid guid, bool selectIt)
    {
        PresetEditorPresetPresenter presenter = presetList.list.Find((p) => p.preset.GUID == guid);

        if (presenter != null)
        {
            if (selectIt)
                Selection.Select(presenter);

            // Scrolls the preset list until the presenter is visible.
            viewer.presetListBuilder.FocusOnElem(presenter, 0.0f, false, false, false);
        }
    }
      
    private void Viewer_CreateNewPropClicked()
    {
        // New rows are always editable and start empty.
        PresetEditorPropertyPresenter prop = SpawnPropertyPresenter(null, true);
        // Inserted just before the add-property button, which SetCurrentPreset keeps as the last
        // element.
        drawedElementsInPropList.Insert(drawedElementsInPropList.Count-1, prop);
        viewer.SetPropertiesListDirty();

        EnterToEditMode();
    }

    private void ImportBtnClicked()
    {
        Statistics.AddStat(StatActionType.PRESET_EDITOR_IMPORT_CLICKED);

        // Pending edits are saved before the import can trigger list refreshes.
        if (isCurrentModeEdit)
            ApplyEditing();

        NativeDialogs.OpenSelectFileDialog((state, path) =>
        {
            // A cancelled dialog or an empty selection of files does nothing; only the first
            // chosen file is imported.
            if (!state || path.Length == 0)
                return;
            List<FavoriteAttrib> attribs = new List<FavoriteAttrib>();
            Dictionary<Guid, int> type = new Dictionary<Guid, int>();
            vim.Marker.api.FavoriteAttribs.Import(path[0], out attribs, out type);

            // Imported presets always become personal, whatever sharing they were exported with.
            MakeAllPresetsAsUnshare(attribs);
            AddImportedPresetsAsNew(attribs);

            // Handing the list to the controller leads to its OnAdd event, which spawns the
            // presenters.
            presetController.AddFavAttribs(attribs);
        }, new Dictionary<string, string> { { "*.fpps", "*.fpps" } }, false);
    }

    private void MakeAllPresetsAsUnshare(List<FavoriteAttrib> presets)
    {
        foreach (var v in presets)
            v.share = FavoriteAttrib.ShareEnum.Personal;
    }

    private void AddImportedPresetsAsNew(List<FavoriteAttrib> attribs)
    {
        List<FavoriteAttrib> clonesOfPresets = new List<FavoriteAttrib>();
        // Each pass removes the element at index 0 and steps i back to 0, so the loop drains the
        // list front to back; [A,B] becomes [A',B'] after AddRange, in the same order.
        for (int i = 0; i < attribs.Count; i++)
        {
            FavoriteAttrib presetToRead = attribs[i];
            attribs.RemoveAt(i);
            i--;
            FavoriteAttrib clone = new FavoriteAttrib(GetUniqName(presetToRead.Name));
            // New list holding the same Attrib objects as the source preset.
            clone.Attribs = new List<FavoriteAttrib.Attrib>(presetToRead.Attribs);
            clonesOfPresets.Add(clone);
        }
        attribs.AddRange(clonesOfPresets); //Add new
        clonesOfPresets.Clear();
    }

    /// <summary>
    /// Only names already stored in the controller are checked. E.g. with "Walls" and "Walls_2"
    /// present, "Walls" returns "Walls_3"; a name not yet used comes back unchanged.
    /// </summary>
    private string GetUniqName(string name)
    {
        List<string> existNames = new List<string>();
        presetController.PresetList.ForEach((p) => { existNames.Add(p.Name); });
        if (!existNames.Contains(name))
            return name;

        int index = 2;
        while (existNames.Contains(name + "_" + index))
            ++index;

        existNames.Clear();
        return name + "_" + index;
    }

    private void ExportBtnClicked()
    {
        Export();
        Statistics.AddStat(StatActionType.PRESET_EDITOR_EXPORT_CLICKED);
    }

    private void Export()
    {
        if (isCurrentModeEdit)
            ApplyEditing();

        List<FavoriteAttrib> presets = new List<FavoriteAttrib>();

        // Export writes every selected preset, not just the one shown.
        foreach (var preset in Selection.selectedPresets)
        {
            presets.Add(preset.ToVimFavAttrib());
        }

        string extensions = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter("fpps", "fpps"));
        NativeDialogs.ShowSaveFileDialog((state, path) =>
        {
            if (state)
            {
                // Exports to the chosen path in the .fpps format; success opens the path in the
                // file explorer, failure is only logged.
                ResultInfo res = vim.Marker.api.FavoriteAttribs.Export(path, presets, null);
                if (res.IsOk)
                    TypeHelper.TryShowPathInExplorer(path);
                else
                    Debug.LogError(string.Format("Can't export preset. Error: {0}", res));
            }
        }, "presets", extensions);
    }

    private enum eShareCommand
    {
        NONE,
        SHARE,
        UNSHARE
    }

    List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();
    public void RefreshContextMenu()
    {
        // The option list is reused between calls, so it is emptied first.
        options.Clear();

        bool canEdit = !LoadedProject.AllChangeOperationsDisabled();
        bool hasAdminProjectPermission = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ManageFavoriteAttribs);

        eShareCommand shareCommand = eShareCommand.NONE;
        // Share commands are offered only to users with the ManageFavoriteAttribs permission on a
        // non-local project.
        if (hasAdminProjectPermission && !LoadedProject.Instance.IsLocal) 
            shareCommand = GetAvailableShareCommand();

        // Delete is allowed only when change operations are enabled and every selected preset
        // passes CanEditPreset.
        bool hasPermissionToDelete = canEdit && Selection.selectedPresets.Find(p => !CanEditPreset(p)) == null;


        // Export is not offered on tablets, matching the hidden import/export buttons.
        if (!GlobalObservers.Is_Tablet.Value)
            options.Add(new AppProfiler.DropdownOptions(aux.UserText.Export, null, null, CMExport, isInteractable: true));

        PropertiesPresetData currentSelection = Selection.Count > 0 ? Selection.selectedPresets[0] : null;
        if (shareCommand == eShareCommand.UNSHARE)
            options.Add(new AppProfiler.DropdownOptions(aux.UserText.Unshare, null, null, CMUnshare, isInteractable: true));
        else if (shareCommand == eShareCommand.SHARE)
            options.Add(new AppProfiler.DropdownOptions(aux.UserText.Share, null, null, CMShare, isInteractable: true));

        // Duplicate, set-active and rename act on selectedPreset, so they only appear for a single
        // selection.
        if (Selection.Count == 1)
        {
            options.Add(new AppProfiler.DropdownOptions(aux.UserText.Duplicate, null, null, CMDuplicate, isInteractable: canEdit));

            options.Add(new AppProfiler.DropdownOptions(aux.UserText.PresetEditor_SetActive, null, null, CMSetActive, isInteractable: canEdit));

            options.Add(new AppProfiler.DropdownOptions(aux.UserText.Rename, null, null, CMRename, isInteractable: canEdit && CanEditPreset(currentSelection)));
        }

        options.Add(new AppProfiler.DropdownOptions(aux.UserText.Delete, null, null, CMDelete, isInteractable: hasPermissionToDelete));


        viewer.ContextDropdown.SetOptions(options);
    }

    /// <summary>
    /// A single editable preset toggles its current state, and a single non-editable one gives
    /// NONE. For several presets, any editable unshared one gives SHARE, otherwise UNSHARE; e.g.
    /// three selected with one editable personal preset gives SHARE. An empty selection gives NONE.
    /// </summary>
    private eShareCommand GetAvailableShareCommand()
    {
        eShareCommand availableShareCmd = eShareCommand.NONE;

        if (Selection.selectedPresets.Count == 1)
        {
            PropertiesPresetData selectedPreset = Selection.selectedPresets[0];

            if (selectedPreset.CanBeEdited)
            {
                if (selectedPreset.IsShared)
                    availableShareCmd = eShareCommand.UNSHARE;
                else
                    availableShareCmd = eShareCommand.SHARE;
            }
        }
        else if (Selection.selectedPresets.Count > 1)
        {
            bool hasSelectionUnsharedPreset = false;
            foreach (PropertiesPresetData p in Selection.selectedPresets)
            {
                if (p.CanBeEdited && !p.IsShared)
                {
                    hasSelectionUnsharedPreset = true;
                    break;
                }
            }

            if (hasSelectionUnsharedPreset)
                availableShareCmd = eShareCommand.SHARE;
            else
                availableShareCmd = eShareCommand.UNSHARE;

        }

        return availableShareCmd;
    }

    public void OpenContextMenu()
    {
        // Rebuilt on each opening so the options reflect the current selection and permissions.
        RefreshContextMenu();

        viewer.ContextDropdown.OpenByMouse();
    }

    private void CMExport()
    {
        Export();
        Statistics.AddStat(StatActionType.PRESET_EDITOR_EXPORT_CLICKED);
    }

    private void CMShare() => SetIsSharedPreset(true);
    private void CMUnshare() => SetIsSharedPreset(false);
    private void SetIsSharedPreset(bool value)
    {
        if (isCurrentModeEdit)
            ApplyEditing();

        // Presets that cannot be edited keep their share state, yet the whole selection is passed
        // on for the update.
        foreach (var p in Selection.selectedPresets)
        {
            if (p.CanBeEdited)
                p.IsShared = value;
        }

        presetController.TryUpdatePresets(Selection.selectedPresets);
    }

    private void CMDelete()
    {
        // The controller's OnRemove event removes the presenters afterwards.
        presetController.RemovePresets(Selection.selectedPresets);
        Selection.ClearSelection(true);
    }

    private void CMDuplicate()
    {
        if (isCurrentModeEdit)
            ApplyEditing();


        // The copy is saved as a new preset and then selected and scrolled to.
        PropertiesPresetData clone = presetController.GetCopyOfPreset(selectedPreset);
        presetController.SaveNewPreset(clone, true);

        ScrollToPreset(clone.GUID, true);
    }

    private void CMSetActive()
    {
        if (isCurrentModeEdit)
            ApplyEditing();

        PropertiesPresetController.Instance.SelectPreset(selectedPreset, true);
        Statistics.AddStat(StatActionType.PRESET_EDITOR_CONTEXT_MENU_SET_ACTIVE);
    }

    private void CMRename()
    {
        // Cancelling the rename changes nothing.
        Action<string> onCancel = (name) =>
        {};

        InputWindow.Instance.Show(inputWindowConnector, aux.UserText.Properites_RenamePreset, aux.UserText.PresetEditor_RenemaPresetCaption, "", onCancel,
            newName =>
            {
                if (isCurrentModeEdit)
                    ApplyEditing();

                if (selectedPreset != null)
                {
                    // An empty name falls back to the default new-preset caption.
                    if (string.IsNullOrEmpty(newName))
                        newName = aux.UserText.Properites_NewPreset;

                    selectedPreset.Name = newName;
                    presetController.TryUpdatePresets(new List<PropertiesPresetData>() { selectedPreset });
                }
            }
        );

        // Fills the window shown above with the current name so the user edits it rather than
        // retyping it.
        InputWindow.Instance.SetInputText(selectedPreset.Name);
    }



	#region Editing properties
	public void ApplyEditing()
	{
		// Leaving edit mode first keeps the Selection_Refresh call at the end from applying a
		// second time.
		EnterToDefaultMode();

		// The attribute list is rebuilt from the rows in their display order, which is how
		// drag-and-drop reordering is saved.
		selectedPreset.attribs.Clear();

		foreach (IProp v in drawedElementsInPropList)
		{
			PresetEditorPropertyPresenter presenter = v as PresetEditorPropertyPresenter;

			// The add-property button and rows without a chosen property are skipped.
			if (presenter != null && presenter.attrib != null)
			{
                // Stores a new Attrib built from the presenter's attribute rather than the
                // presenter's own object.
                selectedPreset.attribs.Add(new FavoriteAttrib.Attrib(presenter.attrib));
			}
		}


        presetController.RemoveAllDuplicatesFromPreset(selectedPreset);

        presetController.TryUpdatePresets(new List<PropertiesPresetData> { selectedPreset });

        // Redraws the rows from the saved attributes, so rows removed as duplicates disappear.
        Selection_Refresh();
    }

	public void CancelEditing()
	{
		EnterToDefaultMode();
		// Rebuilds the rows from the stored attributes, dropping every unsaved change.
		Selection_Refresh();
	}

	public void RemoveProp(PresetEditorPropertyPresenter presenter)
	{
		// Removing a row is itself an edit, which is kept only if applied.
		EnterToEditMode();

		drawedElementsInPropList.Remove(presenter);
		presenter.Release();

		viewer.SetPropertiesListDirty();
	}

	public void StartDrag(PresetEditorPropertyPresenter props)
	{
		this.draggedProperty = props;

		viewer.SetPropertiesListDirty();

		viewer.ToggleGhost(true);
	}

	private void StopDrag()
	{
		draggedProperty = null;
		viewer.ToggleGhost(false);

		viewer.SetPropertiesListDirty();
	}

	private void Drop(PresetEditorPropertyPresenter target, bool top)
	{
		// Dropping a row onto itself changes nothing.
		if (draggedProperty == target)
			return;

		// The dragged row is removed before the target is looked up, because the removal can shift
		// the target's index. E.g. [P0,P1,P2,btn] with P0 dropped below P2: after removal P2 is at
		// 1, +1 gives 2, result [P1,P2,P0,btn].
		drawedElementsInPropList.Remove(draggedProperty);

		int targetIndex = drawedElementsInPropList.IndexOf(target);

		if (!top)
			targetIndex++;

		drawedElementsInPropList.Insert(targetIndex, draggedProperty);

		target.HideDropBorders();

		EnterToEditMode();
	}

	private void EnterToDefaultMode()
	{
		ChangeCurrentMode(() => new PresetEditor.DefaultMode(context));
	}

	private void EnterToEditMode()
	{
		ChangeCurrentMode(() => new PresetEditor.EditMode(context));
	}

	private void ChangeCurrentMode(Func<SSet.IMode> modeGetter)
	{
		// The old mode is closed before the new one is built and activated, so at most one mode is
		// active at a time.
		if (currentMode != null)
			currentMode.Close();

		currentMode = modeGetter();
		currentMode.Activate();
	}
	#endregion

	/// <summary>
	/// Handed to every mode as its context, giving it access to the controller and viewer.
	/// </summary>
	public struct Context
	{
		public PresetEditorController controller;
		public PresetEditorViewer viewer;

		public void SetIsVisible(bool value)
		{
			controller.SetIsVisible(value);
		}
	}

	private class EventedList<T>
	{
		public List<T> list;
		private bool blockEvent;

		public event Action OnChange;

		/// <summary>
		/// Count is zero when no list is present.
		/// </summary>
		public int Count { get { return list?.Count ?? 0; } }

		public EventedList()
		{
			list = new List<T>();
		}

		/// <summary>
		/// OnChange fires only on the switch from blocked to unblocked, so a batch of changes made
		/// while blocked produces a single event.
		/// </summary>
		public void SetEventIsBlocked(bool value)
		{
			bool wasBlocked = blockEvent;
			blockEvent = value;

			if (value != wasBlocked && !value)
				CallOnChange();
		}

		public void Add(T obj)
		{
			list.Add(obj);
			CallOnChange();
		}

		public void RemoveAt(int i)
		{
			list.RemoveAt(i);
			CallOnChange();
		}

		public void Clear()
		{
			list.Clear();
			CallOnChange();
		}

		private void CallOnChange()
		{
			if (!blockEvent)
				OnChange?.Invoke();
		}

		public T this[int index]
		{
			get { return list[index]; }
			// Assigning through the indexer does not raise OnChange.
			set { list[index] = value; }
		}
	}

	public class Connector
	{
		public string Name { get; private set; }

		public Connector(string name)
		{
			Name = name;
		}
	}

	private enum WindowState
	{
		Normal,
		Edit
	}

	/// <summary>
	/// Collects the active dropdown areas of every row into the list for DropdownGestureBlocker.
	/// </summary>
	private void GetActiveDropdownsGesturesBlockers(List<RectTransform> list)
	{
        foreach (var prop in drawedElementsInPropList)
            prop.GetActiveDropdownGesturesHandlers(list);
	}

	/// <summary>
	/// Any hover while visible is consumed; the cursor becomes a hand only over a row that takes
	/// the hover.
	/// </summary>
	public bool Hover(Vector2 mouse)
	{
		if (!IsActive)
			return false;

        bool consume = IsConsume(mouse);
        bool consumeByPropert = false;

        foreach (var prop in drawedElementsInPropList)
        {
            if (prop.ConsumeHover(mouse))
            {
                consumeByPropert = true;
                break;
            }
        }

        if(consume)
		    CursorManager.SetCursor(consumeByPropert ? CursorManager.CURSOR.eHAND : CursorManager.CURSOR.eNONE);

		return true;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (!IsActive)
            return false;

		bool success = false;
        // The first row that accepts the drag becomes the dragged row.
        if(IsConsume(mouseFrom))
        {
            foreach (var prop in drawedElementsInPropList)
            {
                if (prop.ConsumeDragStart(mouseFrom, delta))
                {
                    success = true;
                    StartDrag(prop as PresetEditorPropertyPresenter);
                    break;
                }
            }

            if(success)
            {
                viewer.ToggleGhost(success);
                // Ends the scroll view's own drag so the list does not scroll along with the
                // dragged row.
                viewer.propertiesScroll.OnEndDrag(new PointerEventData(EventSystem.current)); //Stop scrooll drag
            }
        }

		// Reports the gesture as handled whenever the window is visible, even if no row was
		// dragged.
		return true;
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (!IsDragging)
			return;

		viewer.UpdateGhostPosition();

        propertiesScrollOnBorder.OnMouseHover(mouseFrom);

        foreach (var prop in drawedElementsInPropList)
        {
            // Every row except the dragged one receives the drag movement.
            if (prop != draggedProperty)
                prop.ConsumeDrag(mouseFrom, delta);
        }
    }

	public void FinishDrag()
	{
		if (!IsDragging)
			return;

        // The pointer position is converted to UI coordinates to test which row takes the drop.
        Vector2 mouse = UnityHelpers.AdoptScreenToUI(Input.mousePosition);

        // Every row gets EndDrag before the drop target is chosen.
        foreach (var prop in drawedElementsInPropList)
            prop.EndDrag();

        foreach (var prop in drawedElementsInPropList)
        {
            if (prop != draggedProperty && prop.ConsumeDrop(mouse))
            {
                // The row is placed above the target when the pointer's screen Y is above the
                // target's position, otherwise below it.
                bool top = Input.mousePosition.y > (prop as PresetEditorPropertyPresenter).GetPositionY();
                Drop(prop as PresetEditorPropertyPresenter, top);
                break;
            }
        }
    
        // Runs whether or not a drop target was found, so the ghost is always hidden.
        StopDrag();
	}	

	#region Interactable
	public bool BlockMouseDown(Vector2 mouse)
	{
		// Never blocks mouse-down, unlike the other handlers below.
		return false;
	}

	public bool Click(Vector2 mouse)
	{
		return IsActive; //Consume all
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsActive;
	}

	public bool Press(Vector2 mouse)
	{
		return IsActive; //Consume all
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsActive; //Consume all
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
        return IsActive; //Consume all
	}
	#endregion

	#region Hotkeys
	private void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		// Ctrl+A selects all visible presets.
		triggers.Add(new TriggerData
			(
				name: "Select all",
				callback: KeyCtrlAHandler,
				new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)
			));
	}

	private bool IsConsume(Vector2 mouse)
    {
		return IsActive; //Consume all
    }

	private void KeyCtrlAHandler()
	{
		Selection.SelectAllVisible();
	}

	public void Consume(IReusableData inputData)
	{
        if (IsActive)
		{
            // Hotkeys are checked first, then each row gets the input, and finally all data is
            // marked consumed so nothing reaches handlers behind the window.
            Strategy.Consume(inputData, triggers);

            drawedElementsInPropList.ForEach(p => p.ConsumeInput(inputData));

            inputData.ConsumeAllData();
        }
	}

	#endregion

	public void Fill(Input2Log log) { }
}
