/*
 * Runs the Unity panel that drives issue filtering, sorting and filter presets for the marker
 * list. Awake builds one IssuesFilteringCore and shares it between a FilteringComponent, which
 * holds the live rules, and an IssuePresetListCore, which holds the preset list. Awake also
 * subscribes to preset API events, tracker updates and UI clicks. Most handlers only set a
 * needRefresh flag, and Update then runs ApplyChanges once per dirty period. That pass looks up
 * the preset matching the current state, raises OnFilterValueChanged and updates the filter and
 * reset buttons. Start runs after Awake has built these parts and applies CURRENT_ISSUES and the
 * initial sorting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using vim;
using ralveto;
using aux;
using amazon.lib;
using ui.common;
using Daltalia.Localization;
using Sheet = ralveto.Project.Sheet;

[RequireComponent( typeof( iGUI.iGUIElement ) )]
public class IssueFiltersPanel : MonoBehaviour, FilterRequest<MarkerElement2>
{
    /// <summary>
    /// Resolved through Singleton&lt;IssueFiltersPanel&gt;, so callers reach the scene instance
    /// without holding a reference.
    /// </summary>
    public static IssueFiltersPanel Instance => Singleton<IssueFiltersPanel>.Instance;
    public event Action OnSecondPanelNeedChanged; 
    [System.NonSerialized]
    public iGUI.iGUIElement container;

    #region UI
    [SerializeField] ComplexToggle togglePresetsFilters;
    [SerializeField] iGUIElement containerCustomFilters;
    [SerializeField] iGUIElement containerPresets;
    [SerializeField] FiltersButton filtersButton;
    [SerializeField] Element SaveAsPresetBtn;
    [SerializeField] Element ResetFiltersBtn;
    [SerializeField] IssueSortingHeader sortingHeader;
    [SerializeField] MarkerSortingFilter sortingElement;
    [SerializeField] IssuePresetsListView presetsListView;
    [SerializeField] Element blockArea;
    [SerializeField] Element blockAreaRightPanel;
    [SerializeField] FilterElementPrefabs filterElementPrefabs;
    [SerializeField] FilterEditViews filterEditViews;
    [SerializeField] ui6.CustomHeightListBuilderIGUI headersListBuilder;
    [SerializeField] SimpleFilterViewImpl searchField;
    #endregion

    IssuePresetListCore presetsListCore;
    issue.filter.FilteringComponent filteringComponent;

    bool _needSecondPanelOpened = false;
    /// <summary>
    /// True while the second panel shows either the sorting editor or a filter editor. Only the
    /// sorting header, the filter headers and CollapseCustomFilterSecondPanel set it, because the
    /// setter is private.
    /// </summary>
    public bool NeedSecondPanelOpened
    {
        get
        {
            return _needSecondPanelOpened;
        }
        private set
        {
            // Assigning the value it already has does nothing, so OnSecondPanelNeedChanged fires
            // only on real open and close transitions.
            if (_needSecondPanelOpened == value)
            {
                return;
            }
            _needSecondPanelOpened = value;

            if(OnSecondPanelNeedChanged != null)
            {
                OnSecondPanelNeedChanged();
            }
        }
    }

    /// <summary>
    /// The preset-list model whose sorting and filtering equal the live state, or null when no
    /// preset matches. Only RefreshCurrentPreset assigns it, and HasChanges and sorting saves read
    /// it.
    /// </summary>
    MarkerFilterPresetModel currentPresetModel = null;
    /// <summary>
    /// Dirty flag consumed by ApplyChanges. Several changes in one frame therefore produce a single
    /// refresh on the next Update.
    /// </summary>
    bool needRefresh = false;

    public event Action<List<Sheet>> OnSelectedSheetsChanged;
    public List<Sheet> SelectedSheets
    {
        get
        {
            return filteringComponent.currentSelectedSheets;
        }
    }

    /// <summary>
    /// Sheets are compared by UUID, not by reference. The result is true only when exactly one
    /// sheet is selected and it is sh; a null sh gives false.
    /// </summary>
    public bool SelectedOnlyThisSheetFilter(Sheet sh)
    {
        if (sh == null)
            return false;

        return SelectedSheets.Count == 1 && SelectedSheets[0].UUID == sh.UUID;
    }

    /// <summary>
    /// True when no preset matches, when the matching preset is anything other than CURRENT_ISSUES,
    /// or when resettable custom filters exist. ApplyChanges uses it for the filter button
    /// background and the reset button.
    /// </summary>
    public bool HasChanges()
    {
        return currentPresetModel == null ||
            currentPresetModel.core != presetsListCore.CURRENT_ISSUES || filteringComponent.HasResetableCustomFilters();
    }

    public void ResetSheetFilter()
    {
        filteringComponent.ResetSheetFilter();
    }

    public void HandleCurrentSheetChanged(Sheet sheet)
    {
        filteringComponent.HandleCurrentSheetChanged(sheet);
    }

    public void SetFilterByCurrentSheet()
    {
        filteringComponent.SetFilterByCurrentSheet();
    }

    /// <summary>
    /// Gets a preset core from presetsListCore for the given document id and applies it the same
    /// way as a clicked preset.
    /// </summary>
    public void SetFilterByAttachedDocs(cde.CDEId id)
    {
        issue.PresetCore core = presetsListCore.CreateByAttachedDocsPreset(id);
        ApplyPreset(core);
    }

    /// <summary>
    /// The last clicked preset is cleared first; otherwise TryFindCurrentPreset would still prefer
    /// it when its rules match. The cluster and search filters are then cleared, and each clear
    /// marks a refresh only if something changed.
    /// </summary>
    public void ResetToCurrentIssues()
    {
        presetsListView.ResetLastClickedPreset();
        ApplyPreset(presetsListCore.CURRENT_ISSUES);
        ClearCustomClusterFilter();
        ClearCustomSearchFilter();
    }

    /// <summary>
    /// Same sequence as ResetToCurrentIssues, but it applies ALL_ISSUES.
    /// </summary>
    public void ResetToALLIssues()
    {
        presetsListView.ResetLastClickedPreset();
        ApplyPreset(presetsListCore.ALL_ISSUES);
        ClearCustomClusterFilter();
        ClearCustomSearchFilter();
    }

    /// <summary>
    /// Turns both blocking overlays and the preset list block on or off together. The container
    /// rect is then refreshed so the layout picks up the change.
    /// </summary>
    public void ToggleBlock( bool blocked )
    {
        blockAreaRightPanel.setEnabled(blocked);
        blockArea.setEnabled(blocked);

        presetsListView.ToggleBlock(blocked);

        container.refreshRect();
    }

	Markers2 markers2;
    /// <summary>
    /// Order matters here: filteringComponent must exist before the header list is linked to its
    /// holder, and before presetsListCore is built on the same filteringCore.
    /// </summary>
    void Awake()
    {
        markers2 = Singleton<Markers2>.Instance;
        issue.filter.IssuesFilteringCore filteringCore = new issue.filter.IssuesFilteringCore();
        filteringComponent = new issue.filter.FilteringComponent(filteringCore, filterElementPrefabs, searchField);
        filteringComponent.FilterHeaderClicked += HandleFilterHeaderClicked;
        filteringComponent.FiltersChanged += SetNeedRefresh;
        // The header list is only marked dirty here, so the rebuild is left to the list builder
        // rather than run inside the event.
        filteringComponent.FiltersListDirty += () => { headersListBuilder.SetDirty(); };
        filteringComponent.SelectedSheetsChanged += FilteringComponent_OnSelectedSheetsChanged;

        container = GetComponent<iGUI.iGUIElement>();

        blockArea.clickCallback += () => { };
        blockAreaRightPanel.clickCallback += () => { };

        headersListBuilder.LinkList(filteringComponent.GetFilterHeadersHolder());
        headersListBuilder.IsActive = true;

        // Takes the same filteringCore instance as filteringComponent, so both work on one shared
        // core.
        presetsListCore = new IssuePresetListCore(filteringCore);
        CreatePresets(presetsListCore);

        vim.Marker.api.OnPropChanged += Vim_Marker_api_OnPropChanged;
        vim.Marker.api.OnClashesExistChanged += Vim_Marker_api_OnClashesExistChanged;
        vim.Marker.api.FilterPresets.OnAdded += API_HandleFilterPresetsAdded;
        vim.Marker.api.FilterPresets.OnChanged += API_HandleFilterPresetsChanged;
        vim.Marker.api.FilterPresets.OnDeleted += API_HandleFilterPresetsDeleted;
        vim.Marker.api.FilterPresets.OnReordered += API_HandleFilterPresetsReordered;
        LSingleton<services.MissingStampTracker>.Instance.OnUpdated += HandleStampTrackerUpdated;

        markers2.OnPermissionsChanged += Markers2_OnPermissionsChanged;
        markers2.OnLoadedProjectChanged += HandleLoadedProjectChanged;
        markers2.OnLoadFiltersWhenProjectOpen += HandleLoadFiltersWhenProjectOpen;
        GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += IsProcoreIssueIntegrationActive_OnChanged;

        togglePresetsFilters.clickCallback += TogglePresetsFilters_clickCallback;
        SaveAsPresetBtn.clickCallback += SaveAsPresetBtn_clickCallback;
        ResetFiltersBtn.clickCallback += ResetFiltersBtn_clickCallback;

        // Marks the panel dirty so the first Update runs ApplyChanges even if nothing else
        // changes.
        SetNeedRefresh();
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
    }

    /// <summary>
    /// Applies CURRENT_ISSUES, then shows the preset list. RefreshSorting then pushes the selected
    /// sorting options to the marker list and re-sorts it.
    /// </summary>
    void Start()
    {
        ResetToCurrentIssues();

        sortingHeader.SetCaption(sortingElementString);
        sortingHeader.OnClick += SortingHeader_OnClick;
        sortingElement.OnSelectedOptionsChanged += HandleSelectedSortingOptionsChanged;

        TogglePresetMode();
        RefreshSorting();

        cde.DocIssuesTracker.Instance.OnWasChanged += HandleAttachedDocsChanged;
    }

    void CreatePresets( IssuePresetListCore core )
    {
        presetsListView.Init(core);

        presetsListView.OnPresetClicked += HandlePresetClicked;
        presetsListView.OnPresetDragged += HandlePresetDragged;

        presetsListView.OnImportReady += HandleImportReady;
        presetsListView.OnFinishedRename += HandlePresetFinishedRename;
    }

    /// <summary>
    /// When another project loads, the panel resets to CURRENT_ISSUES and re-checks presets against
    /// property rules. It also refreshes filter availability and preset rights, and cancels any
    /// preset-list mode.
    /// </summary>
    void HandleLoadedProjectChanged( Project obj )
    {
        ResetToCurrentIssues();
        RefreshPropertyRules();
        filteringComponent.UpdateFiltersAvailability();
        presetsListCore.RefreshRights();

        presetsListView.CancelAnyMode();
    }

    void IsProcoreIssueIntegrationActive_OnChanged(bool value)
    {
        filteringComponent.UpdateFiltersAvailability();
    }

    /// <summary>
    /// Notifies the filters first, then re-checks every preset for stamp rule ids that no longer
    /// resolve.
    /// </summary>
    void HandleStampTrackerUpdated()
    {
        filteringComponent.EventApi.DispatchStampTrackerUpdated();
        HandleFilterIdsSetChanged(issue.filter.IssueFiltersHelper.GetStampsRuleTypes());
    }

    void Markers2_OnPermissionsChanged()
    {
        presetsListCore.RefreshRights();
    }

    void HandleLoadFiltersWhenProjectOpen(List<MarkerFilterPreset> apiPresets)
    {
        presetsListCore.HandleLoadFiltersWhenProjectOpen(apiPresets);
        SetNeedRefresh();
    }

    void FilteringComponent_OnSelectedSheetsChanged(List<Sheet> sheets)
    {
        if (OnSelectedSheetsChanged != null)
        {
            OnSelectedSheetsChanged( sheets );
        }
    }

    /// <summary>
    /// While a scrolling message box is visible, the scroll containers of this panel are set
    /// passive, and they become active again when it hides.
    /// </summary>
    void HandleMessageBoxWithScroll(bool visible)
    {
        headersListBuilder.SetScrollContainerPassive(visible);
        presetsListView.listBuilder.SetScrollsContainerPassive(visible);
        filterEditViews.SetContainersPassive(visible);
        sortingElement.SetContainersPassive(visible);
    }

    void HandlePresetClicked(MarkerFilterPresetModel presetModel)
    {
        ApplyPreset(presetModel.core);
        Statistics.AddStat(StatActionType.ISSUE_PRESET_APPLIED);
    }

    /// <summary>
    /// The dragged preset is applied first and then moved to toIndx in the preset list core.
    /// </summary>
    void HandlePresetDragged(MarkerFilterPresetModel presetModel, int toIndx)
    {
        ApplyPreset(presetModel.core);
        presetsListCore.MoveElementToIndex(presetModel.core, toIndx);
        Statistics.AddStat(StatActionType.ISSUE_PRESET_APPLIED);
    }

    void HandlePresetFinishedRename(MarkerFilterPresetModel model, string newName)
    {
        presetsListCore.HandleRenamePreset(model.core, newName);
    }

    /// <summary>
    /// Builds two lists. New presets are the non-conflicting ones plus resolved KEEP_BOTH
    /// conflicts, and changed presets come from resolved UPDATE conflicts. Unresolved and SKIP
    /// conflicts are dropped. Changes are sent first, then the new presets are ordered,
    /// re-identified, renamed if needed and added.
    /// </summary>
    void HandleImportReady(List<MarkerFilterPreset> notConflicted, List<IssuePresetsListView.PresetConflict> conflicts, Dictionary<System.Guid, int> orderMap)
    {
        List<MarkerFilterPreset> newPresetsToAdd = new List<MarkerFilterPreset>();
        List<MarkerFilterPreset> changedPresets = new List<MarkerFilterPreset>();

        newPresetsToAdd.AddRange(notConflicted);

        foreach( IssuePresetsListView.PresetConflict presetConflict in conflicts)
        {
            if(!presetConflict.resolved)
            {
                continue;
            }

             switch (presetConflict.resolution)
             {
                case PresetsImportConflictsMessageBox.State.SKIP:
                    continue;

                case PresetsImportConflictsMessageBox.State.KEEP_BOTH:
                    newPresetsToAdd.Add(presetConflict.importData);
                    continue;

                 case PresetsImportConflictsMessageBox.State.UPDATE:

                    // Only a loaded personal preset is overwritten; it takes the imported name and
                    // rules. If the preset is missing or not personal, an error is logged and the
                    // conflict is dropped.
                    MarkerFilterPreset toUpdate = vim.Marker.api.FilterPresets.GetLoaded(presetConflict.current.GUID);
                    if(toUpdate != null && toUpdate.Share == MarkerFilterPreset.ShareEnum.Personal)
                    {
						toUpdate.Name = presetConflict.importData.Name;
						toUpdate.Rules = presetConflict.importData.Rules;
						changedPresets.Add(toUpdate);
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("HandleImportReady something wrong with import presets alg");
                    }

                    continue;

                default:
                    continue;
             }
        }

        vim.Marker.api.FilterPresets.Change(changedPresets);

        // Puts the new presets back into the order recorded in orderMap, so they are added in
        // their source order.
        issue.filter.IssueFiltersHelper.SortListByOrderMap(ref newPresetsToAdd, orderMap);

        List<issue.PresetCore> currentPresets = presetsListCore.GetPresetsListLink();

        foreach (MarkerFilterPreset pr in newPresetsToAdd)
        {
            // Each added preset gets a fresh GUID and personal sharing, so a KEEP_BOTH copy does
            // not share identity with the preset it conflicted with.
            pr.AssignNewGuid();
            pr.Share = MarkerFilterPreset.ShareEnum.Personal;
            // Both the batch and the existing presets are passed, so names are made unique against
            // earlier imports in the same batch too.
            issue.filter.IssueFiltersHelper.AssignUniqueName(pr, newPresetsToAdd, currentPresets);
        }

        // Runs only when tag creation is enabled, and before Add, so the presets' tag rules point
        // at tags that exist in the project.
        if(GlobalObservers.isCreateTagOperationEnabled.Value)
        {
            // will create all missing tags before sending presets to api
            List<string> missingTagIds = GetMissingTagsInPresets(newPresetsToAdd);
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(missingTagIds);
        }

        vim.Marker.api.FilterPresets.Add(newPresetsToAdd);

        // Persists the list order after the additions.
        presetsListCore.SaveCurrentOrder();

        Statistics.AddStat(StatActionType.ISSUE_PRESET_BULK_IMPORT);
    }

    /// <summary>
    /// Looks only at ByTag rules and skips null rules. The result concatenates the missing ids from
    /// each rule without removing duplicates, so a tag missing in two presets appears twice.
    /// </summary>
    List<string> GetMissingTagsInPresets(IEnumerable<MarkerFilterPreset> presets)
    {
        List<string> missingsInProject = new List<string>();
        foreach(MarkerFilterPreset pr in presets)
        {
            foreach(MarkerFilterPreset.Rule rl in pr.Rules)
            {
                if(rl == null)
                    continue;

                if(rl.RuleType == (uint)issue.filter.IssueFilterRuleType.ByTag)
                {
                    HashSet<string> stampIds = new HashSet<string>(rl.Items);
                    HashSet<string> missings;
                    filteringComponent.CheckIfFilterIdsHasMissings(issue.filter.IssueFilterRuleType.ByTag, stampIds, out missings);
                    missingsInProject.AddRange(missings);
                }
            }
        }

        return missingsInProject;
    }

    public issue.filter.IFilteringPreset GetCurrentRules()
    {
        return filteringComponent.GetCurrentRules();
    }

    /// <summary>
    /// A preset without sorting falls back to SortingPreset.DEFAULT. Filtering is applied without
    /// applyImmediately, so the list updates on the next Update.
    /// </summary>
    public void ApplyPreset(issue.PresetCore presetCore)
    {
        ApplySortingPreset(presetCore.sortingPreset == null ? issue.sorting.SortingPreset.DEFAULT : presetCore.sortingPreset);
        ApplyFilteringRules(presetCore.filteringPreset, false);
    }

    /// <summary>
    /// With applyImmediately, ApplyChanges runs now instead of waiting for the next frame.
    /// </summary>
    public void ApplyFilteringRules(issue.filter.IFilteringPreset preset, bool applyImmediately = false)
    {
        filteringComponent.ApplyPreset(preset);
        SetNeedRefresh();

        if(applyImmediately)
        {
            ForceApplyCurrentFilters();
        }
    }

    private void ApplySortingPreset(issue.sorting.SortingPreset preset)
    {
        sortingElement.ApplySortingPreset(preset);
    }

    /// <summary>
    /// Copies the list but not its elements, so the PresetCore objects are shared with
    /// presetsListCore. The index stays -1 when no preset matches or the matching one is not in the
    /// list.
    /// </summary>
    public List<issue.PresetCore> GetCopyOfCurrentPresets(out int currentSelectedPresetIndex)
    {
        currentSelectedPresetIndex = -1;

        List<issue.PresetCore> copiedList = new List<issue.PresetCore>(presetsListCore.GetPresetsListLink());

        if (currentPresetModel != null)
        {
            currentSelectedPresetIndex = copiedList.FindIndex((issue.PresetCore core) =>
            {
                return core == currentPresetModel.core;
            });
        }

        return copiedList;
    }

    /// <summary>
    /// The current rules and sorting are read when the button is clicked and handed to the dialog
    /// callbacks, which then either update a chosen preset or create a new one.
    /// </summary>
    void SaveAsPresetBtn_clickCallback()
    {
        issue.filter.IFilteringPreset filteringPreset = filteringComponent.GetCurrentRules();
        issue.sorting.SortingPreset sortingPreset = sortingElement.GetSelectedOptionsAsPreset();
        List<issue.PresetCore> list = presetsListCore.GetPresetsListLink();
        bool canChangeSharedPresets = presetsListCore.hasRights;

        // Offers only presets the user may overwrite: personal presets always, shared ones only
        // when presetsListCore.hasRights is true.
        List<issue.PresetCore> filteredList = list.FindAll((issue.PresetCore core) =>
        {
            return core.type == issue.PresetCore.pType.PERSONAL ||
            ( core.type == issue.PresetCore.pType.SHARED && canChangeSharedPresets );
        });

        // Pre-selects the last clicked preset when it is editable; otherwise the dialog starts at
        // index 0.
        int currentSelectedPresetIndex = 0;
        if (presetsListView.lastClickedPreset != null)
        {
            currentSelectedPresetIndex = filteredList.FindIndex((issue.PresetCore p) =>
            {
                return p == presetsListView.lastClickedPreset.core;
            });

            if (currentSelectedPresetIndex < 0)
            {
                currentSelectedPresetIndex = 0;
            }
        }

        Singleton<CreateIssueFilterPresetMessageBox>.Instance.Open(
            filteredList,
            currentSelectedPresetIndex,
            () => { HandleCancelCreatePreset(); },
            ( issue.PresetCore pr) => { HandleUpdatePreset( pr, sortingPreset, filteringPreset ); },
            ( string txt) => { HandleCreatePreset( txt, sortingPreset, filteringPreset ); }
        );
    }

    /// <summary>
    /// Besides the preset reset, the text in GUIMarkers' filter input is cleared.
    /// </summary>
    void ResetFiltersBtn_clickCallback()
    {
        ResetToCurrentIssues();
        GUIMarkers guiMarkers = Singleton<GUIMarkers>.Instance;
        guiMarkers.ClearFilterInput();
    }

    /// <summary>
    /// Makes the caption unique against the current list, converts the local rules and sorting to
    /// API form and adds the result as a personal preset. It then saves the list order and switches
    /// back to preset mode.
    /// </summary>
    void HandleCreatePreset(string caption, issue.sorting.SortingPreset sorting, issue.filter.IFilteringPreset filtering)
    {
        List<issue.PresetCore> list = presetsListCore.GetPresetsListLink();
        caption = issue.filter.IssueFiltersHelper.GetUniqueName(caption, list);

        List<MarkerFilterPreset.Rule> rules = issue.filter.IssueFiltersHelper.CreateApiRulesFromLocal(filtering);
        MarkerFilterPreset.SortingPreset filterSortingPreset =
            issue.filter.IssueFiltersHelper.CreateApiSortingFromLocal(sorting);

        MarkerFilterPreset api_preset = new MarkerFilterPreset(
            caption, MarkerFilterPreset.ShareEnum.Personal, rules, filterSortingPreset
        );
        vim.Marker.api.FilterPresets.Add(new List<MarkerFilterPreset>() { api_preset });

        presetsListCore.SaveCurrentOrder();
        TogglePresetMode();
    }

    /// <summary>
    /// Finds the preset by GUID rather than by reference. If no preset has that GUID, nothing is
    /// updated and the mode is left as is.
    /// </summary>
    void HandleUpdatePreset(issue.PresetCore presetCore, issue.sorting.SortingPreset sorting, issue.filter.IFilteringPreset filtering)
    {
        List<issue.PresetCore> list = presetsListCore.GetPresetsListLink();

        int indx = list.FindIndex((issue.PresetCore p) => { return p.GUID == presetCore.GUID; });
        if (indx >= 0)
        {
            issue.PresetCore presetFound = list[indx];
            UpdatePresetData(presetFound, sorting, filtering);
            TogglePresetMode();
        }
    }

    /// <summary>
    /// Only the rules and sorting of the loaded API preset are replaced; its name and sharing are
    /// left unchanged. If no loaded preset has the GUID, an error is logged.
    /// </summary>
    void UpdatePresetData(issue.PresetCore presetToUpdate, issue.sorting.SortingPreset sorting, issue.filter.IFilteringPreset filtering)
    {
        MarkerFilterPreset apiPreset = vim.Marker.api.FilterPresets.GetLoaded(presetToUpdate.GUID);

        if(apiPreset != null)
        {
			apiPreset.Rules = issue.filter.IssueFiltersHelper.CreateApiRulesFromLocal(filtering);
			apiPreset.Sorting = issue.filter.IssueFiltersHelper.CreateApiSortingFromLocal(sorting);

			vim.Marker.api.FilterPresets.Change(new List<MarkerFilterPreset>{ apiPreset } );
        }
        else
        {
            UnityEngine.Debug.LogError("UpdatePresetRules: could not find api preset to update: " + presetToUpdate.nameStr);
        }
    }

    void HandleCancelCreatePreset()
    { }

    void API_HandleFilterPresetsAdded(List<MarkerFilterPreset> apiPresets)
    {
        presetsListCore.HandlePresetsAdded(apiPresets);
        SetNeedRefresh();
    }

    void API_HandleFilterPresetsDeleted(List<MarkerFilterPreset> apiPresets)
    {
        presetsListCore.HandlePresetsDeleted(apiPresets);
        SetNeedRefresh();
    }

    void API_HandleFilterPresetsReordered()
    {
        ApplyAPIOrderToPresets();
    }

    /// <summary>
    /// Marks a refresh only when the preset core reports that the changes affected it.
    /// </summary>
    private void API_HandleFilterPresetsChanged(List<MarkerFilterPresetChanges> apiPresetsChanges)
    {
        if(presetsListCore.HandlePresetsChanged(apiPresetsChanges))
        {
            SetNeedRefresh();
        }
    }

    void ApplyAPIOrderToPresets()
    {
        presetsListCore.API_HandleReorder();
    }

    /// <summary>
    /// Switches to the mode opposite to the toggle's current state.
    /// </summary>
    void TogglePresetsFilters_clickCallback(ComplexToggle obj)
    {
        TogglePresetsOrFiltersMode(!togglePresetsFilters.On);
    }

    void TogglePresetMode()
    {
        TogglePresetsOrFiltersMode(true);
    }

    void ToggleFiltersMode()
    {
        TogglePresetsOrFiltersMode(false);
    }

    /// <summary>
    /// Entering preset mode closes any open second panel. Entering filters mode cancels any active
    /// preset-list mode instead.
    /// </summary>
    void TogglePresetsOrFiltersMode(bool presetsMode)
    {
        togglePresetsFilters.SetState(presetsMode);

        containerPresets.setEnabled(presetsMode);
        containerCustomFilters.setEnabled(!presetsMode);

        if (presetsMode)
        {
            CollapseCustomFilterSecondPanel();
        }
        else
        {
            presetsListView.CancelAnyMode();
        }
    }

    private const string sortingElementString = "Sorting order";

    /// <summary>
    /// Acts as a toggle. A second click collapses the panel, and a first click shows the sorting
    /// editor, clears any filter editor and opens the second panel.
    /// </summary>
    void SortingHeader_OnClick()
    {
        if (sortingHeader.IsOn())
        {
            CollapseCustomFilterSecondPanel();
            return;
        }

        sortingHeader.SetState(true);
        sortingElement.SetActive(true);

        filterEditViews.ClearCurrentView();

        NeedSecondPanelOpened = true;
    }

    /// <summary>
    /// Mirrors SortingHeader_OnClick for filter headers. Clicking the shown filter collapses the
    /// panel; otherwise the sorting editor is switched off and this filter draws itself into
    /// filterEditViews.
    /// </summary>
    void HandleFilterHeaderClicked(issue.filter.IFilter filter)
    {
        if (filter.IsShown)
        {
            CollapseCustomFilterSecondPanel();
            return;
        }

        sortingHeader.SetState(false);
        sortingElement.SetActive(false);

        filter.Show(filterEditViews);

        NeedSecondPanelOpened = true;
    }

    /// <summary>
    /// Does nothing while the second panel is already closed.
    /// </summary>
    public void CollapseCustomFilterSecondPanel()
    {
        if (NeedSecondPanelOpened)
        {
            sortingHeader.SetState(false);
            filterEditViews.ClearCurrentView();
            NeedSecondPanelOpened = false;
        }
    }

    public void HandleThisPanelClosed()
    {
        presetsListView.CancelAnyMode();
    }

    public string GetFiltersString()
    {
        return LocalizationImpl.Instance.Localize("There are no issues that match current filters.\n\n Try to change filter settings.");
    }

    public event Action OnFilterValueChanged;

    public void ForceApplyCurrentFilters()
    {
        ApplyChanges();
    }

    /// <summary>
    /// The flag is cleared before anything else runs, so a SetNeedRefresh called by an
    /// OnFilterValueChanged listener schedules another pass on the next frame instead of being
    /// lost.
    /// </summary>
    void ApplyChanges()
    {
        if (needRefresh)
        {
            needRefresh = false;

            RefreshCurrentPreset();

            if (OnFilterValueChanged != null)
            {
                OnFilterValueChanged();
            }

            // Runs after RefreshCurrentPreset, so HasChanges sees the newly matched preset.
            filtersButton.ShowFullBackground(HasChanges());
            ResetFiltersBtn.setEnabled(HasChanges());
        }
    }

    void SetNeedRefresh()
    {
        needRefresh = true;
    }

    void Update()
    {
        ApplyChanges();
    }

    /// <summary>
    /// Highlights move only when the matched model changes: the old model is switched off and the
    /// new one on. If the core is found but the list view has no model for its GUID, an error is
    /// logged and currentPresetModel becomes null.
    /// </summary>
    void RefreshCurrentPreset()
    {
        MarkerFilterPresetModel oldModel = currentPresetModel;

        issue.PresetCore core = TryFindCurrentPreset();
        if (core != null)
        {
            currentPresetModel = presetsListView.Find(core.GUID);
            if (currentPresetModel == null)
            {
                UnityEngine.Debug.LogError("cound not find preset: " + core.nameStr);
            }
        }
        else
        {
            currentPresetModel = null;
        }

        if (oldModel != currentPresetModel)
        {
            if (oldModel != null)
            {
                oldModel.SetAreaState(false);
            }

            if (currentPresetModel != null)
            {
                currentPresetModel.SetAreaState(true);
            }
        }
    }

    /// <summary>
    /// Order of preference: the last clicked preset, then CURRENT_ISSUES, then the first match in
    /// list order. For example, if presets A and B hold identical rules and B was clicked last, B
    /// is chosen; with no click, A wins because it comes first.
    /// </summary>
    issue.PresetCore TryFindCurrentPreset()
    {
        var presetsListCoreLink = presetsListCore.GetPresetsListLink();
        issue.PresetCore lastClickedPreset = presetsListView.lastClickedPreset == null ? null : presetsListView.lastClickedPreset.core;
        issue.PresetCore current_issues = presetsListCore.CURRENT_ISSUES;

        // if proximity preset this handles that
        if (lastClickedPreset != null && IsCurrentPreset(lastClickedPreset))
        {
            return lastClickedPreset;
        }

        if (current_issues != null && IsCurrentPreset(current_issues))
        {
            return current_issues;
        }

        foreach (issue.PresetCore p in presetsListCoreLink)
        {
            if (IsCurrentPreset(p))
            {
                return p;
            }
        }

        return null;
    }

    /// <summary>
    /// A null sorting counts as DEFAULT, as in ApplyPreset. A preset saved without sorting
    /// therefore matches while the default sorting is selected.
    /// </summary>
    bool IsCurrentPreset(issue.PresetCore presetCore)
    {
        issue.sorting.SortingPreset presetSorting = presetCore.sortingPreset == null ? issue.sorting.SortingPreset.DEFAULT : presetCore.sortingPreset;
        return sortingElement.IsCurrentPreset(presetSorting) && filteringComponent.IsCurrentPreset(presetCore.filteringPreset);
    }

    void Vim_Marker_api_OnClashesExistChanged()
    {
        // NOTE: added this as a hack, since clash observer does not exisit at startup and when we switch to a different revision, therefor we need to force it into updating.
        RefreshPropertyRules();

        // will also update the filters materials depending on whether clash filter availability is true or false
        filteringComponent.UpdateFiltersAvailability();
    }

    /// <summary>
    /// Maps the changed property to its single rule type and re-checks the presets only for that
    /// type.
    /// </summary>
    void Vim_Marker_api_OnPropChanged(vim.Marker.PropEnum prop)
    {
        filteringComponent.EventApi.DispatchPropertiesChanged();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFiltersHelper.GetRuleType(prop) };
        HandleFilterIdsSetChanged(changedRules);
    }

    /// <summary>
    /// Re-checks the presets against every property rule type at once.
    /// </summary>
    void RefreshPropertyRules()
    {
        filteringComponent.EventApi.DispatchPropertiesChanged();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = issue.filter.IssueFiltersHelper.GetPropRuleTypes();
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleSheetsChanged()
    {
        filteringComponent.EventApi.DispatchSheetsChanged();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.BySheets };
        HandleFilterIdsSetChanged(changedRules);
    }

    void HandleAttachedDocsChanged()
    {
        filteringComponent.EventApi.DispatchDocIssuesTrackerUpdated();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.ByAttachedDocs };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleAssigneeTrackerUpdated()
    {
        filteringComponent.EventApi.DispatchAssigneeTrackerUpdated();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>()
        {
            issue.filter.IssueFilterRuleType.ByAssigne, issue.filter.IssueFilterRuleType.ByReporter, issue.filter.IssueFilterRuleType.ByWatchers
        };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleSheetTagsChanged()
    {
        filteringComponent.EventApi.DispatchSheetTagsChanged();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.BySheetTags };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleCompaniesTrackerUpdated()
    {
        filteringComponent.EventApi.DispatchCompaniesTrackerUpdated();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.ByAssigneeCompany };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleDepartmentsTrackerUpdated()
    {
        filteringComponent.EventApi.DispatchDepartmentsTrackerUpdated();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.ByAssigneeDepartment };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleLocationsTrackerUpdated()
    {
        filteringComponent.EventApi.DispatchLocaltionsTrackerUpdated();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.ByAssigneeLocation };
        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleTagsChanged()
    {
        filteringComponent.EventApi.DispatchTagsChanged();

        HashSet<issue.filter.IssueFilterRuleType> changedRules = new HashSet<issue.filter.IssueFilterRuleType>() { issue.filter.IssueFilterRuleType.ByTag };
        HandleFilterIdsSetChanged(changedRules);
    }

    /// <summary>
    /// Every tracker and property handler above ends here: after dispatching its event, it has
    /// presetsListCore re-check the presets whose rules are of the changed types.
    /// </summary>
    void HandleFilterIdsSetChanged(HashSet<issue.filter.IssueFilterRuleType> changedRules)
    {
        presetsListCore.CheckPresetsForBeingBroken(changedRules);
    }

    /// <summary>
    /// A sorting change is saved into the matched preset only when the user changed it directly and
    /// the preset has a save prefix in preset2savePrefix. In every case the list is re-sorted and a
    /// refresh is marked.
    /// </summary>
    void HandleSelectedSortingOptionsChanged(bool byDirectUserAction)
    {
        if (byDirectUserAction && currentPresetModel != null)
        { // needs a preset and it has to be found in presets dictionary before we can serialize stuff
            // if condition false if sorting is changed when importing issues from VIZ1, in that case changes won't be saved.
            issue.PresetCore presetCore = currentPresetModel.core;
            if(presetsListCore.preset2savePrefix.TryGetValue(presetCore, out string prefix))
            {
                issue.sorting.SortingPreset newPreset = sortingElement.GetSelectedOptionsAsPreset();
                presetCore.UpdateSortingPreset(newPreset);
                issue.sorting.SortingPreset.SaveSorting(prefix, newPreset);
            }
        }

        RefreshSorting();
        SetNeedRefresh();

        if(byDirectUserAction)
        {
            Statistics.AddStat(StatActionType.ISSUE_SORTING_CHANGED);
        }
    }

    /// <summary>
    /// Copies the unread-first flag and the primary and secondary option providers into the list's
    /// comparer, then re-sorts the markers.
    /// </summary>
    void RefreshSorting()
    {
        GUIMarkersList guiList = Singleton<GUIMarkersList>.Instance;

        issue.sorting.ISortingOptionsProvider primaryProvider = sortingElement.PrimaryOptionsProvider;
        issue.sorting.ISortingOptionsProvider secondaryProvider = sortingElement.SecondaryOptionsProvider;
        guiList.MarkerComparer.SetUnreadOption(sortingElement.UnreadFirst);
        guiList.MarkerComparer.SetPrimarySortingOptions(primaryProvider);
        guiList.MarkerComparer.SetSecondarySortingOptions(secondaryProvider);

        guiList.SortMarkers(true);
    }

    public string NoMatchesFoundMessage { get { return GetFiltersString(); } }
    public bool IsActive { get { return true; } }

    private int order;
    public int OrderID
    {
        get
        {
            return order;
        }
        set
        {
            order = value;
        }
    }

    public Sheet currentSheet
    {
        get { return filteringComponent.currentSheet; }
    }

    public event Action OnCustomIdsFilterChanged;

    public bool MatchFilter(MarkerElement2 item)
    {
        return filteringComponent.MatchFilter(item);
    }

    /// <summary>
    /// Marks a refresh only when filteringComponent reports that the state changed.
    /// </summary>
    public void Toggle3dStampsOnlyFilter(bool state)
    {
        if (filteringComponent.Toggle3dStampsOnlyFilter(state))
        {
            SetNeedRefresh();
        }
    }

    /// <summary>
    /// Clash-pair filtering is held here, outside filteringComponent.
    /// </summary>
    public CustomClashFilterRequest customClashFilter = new CustomClashFilterRequest(0);

    public bool SetCustomIssuesFilter(HashSet<Guid> refreshGuids)
    {
        bool changed = filteringComponent.SetCustomSelectedIssues(refreshGuids);
        if(changed)
        {
            SetNeedRefresh();

            if(OnCustomIdsFilterChanged != null)
            {
                OnCustomIdsFilterChanged();
            }
        }

        return changed;
    }

    /// <summary>
    /// Clash filtering lives in customClashFilter, so a change is signalled only through
    /// OnCustomIdsFilterChanged; needRefresh is left as it is.
    /// </summary>
    public bool SetCustomClashesFilter(HashSet<ClashPair> clashIds)
    {
        bool changed = customClashFilter.Refresh(clashIds);
		if (changed && OnCustomIdsFilterChanged != null)
		{
			OnCustomIdsFilterChanged();
		}

		return changed;
    }


    /// <summary>
    /// An empty string is how ClearCustomSearchFilter clears the search. A refresh is marked only
    /// on a real change.
    /// </summary>
    public bool SetCustomSearchFilter(string searchString)
    {
        bool changed = filteringComponent.SetCustomSearchFilter(searchString);
        if(changed)
        {
            SetNeedRefresh();
        }

        return changed;
    }

    public bool ClearCustomSearchFilter()
    {
        return SetCustomSearchFilter( string.Empty );
    }

    /// <summary>
    /// Clears only one kind of filter, depending on the mode: the clash-pair filter in clash group
    /// mode, otherwise the specific-issues filter.
    /// </summary>
    public bool ClearCustomClusterFilter()
    {
        if (Singleton<GUIMarkersList>.Instance.isClashGroupMode)
        {
            return SetCustomClashesFilter(new HashSet<ClashPair>());
        }

        return SetCustomIssuesFilter( new HashSet<System.Guid>() );
    }

    /// <summary>
    /// Reports the same filter kind that ClearCustomClusterFilter would clear in the current mode.
    /// </summary>
    public bool HasCustomClusterFilterActive()
    {
        if(!Singleton<GUIMarkersList>.Instance.isClashGroupMode)
        {
            return filteringComponent.HasSpecificIssueFilterActive();
        }

        return customClashFilter.IsActive;
    }

    public issue.filter.IssuesFilteringCore GetFilteringCoreClone()
    {
        return filteringComponent.GetCoreClone();
    }
}
