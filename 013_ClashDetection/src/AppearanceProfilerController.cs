/*
 * Drives an appearance-rule panel. It keeps an ordered list of visual-operation presenters, each
 * pairing a selection (current selection, search set, property condition or section box) with a
 * visual operation such as color or transparency, and pushes that list to the scene's tree model.
 * Rows are loaded from the tree model when the panel opens or the scene's visual state changes,
 * added through dropdowns and pickers, or read from appearance sets through the scene builder. Any
 * edit puts the panel in EDIT state; Apply sends the whole list back through HelperV5 and returns
 * to VIEW, and Cancel reloads the list from the tree model. Spawning and removing rows only set
 * flags, and Update does the rebuild and scroll on later frames while the panel is visible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using vim;
using static SceneBuilder;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5.Search;
using settings;
using ui6;
using AppProfiler;
using PropsHelper;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ui5;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using @async;
using input2;

public class AppearanceProfilerController : MonoBehaviour
{
    private const bool isPruneDefault = false;
    private const bool isElementsOnlyDefault = true;

    /// <summary>
    /// The controller is reached through Singleton, and the static entry points below go through
    /// this property.
    /// </summary>
    public static AppearanceProfilerController Instance => Singleton<AppearanceProfilerController>.Instance;
    /// <summary>
    /// Visibility of the viewer gates the per-frame work in Update and the reactions to tree-model
    /// events, so a hidden panel does no list work.
    /// </summary>
    private bool isActive => viewer.IsVisible;
    private AppearanceProfilerViewer viewer => AppearanceProfilerViewer.Instance;
    private AppearanceProfilerFilterData filterData => LSingleton<AppearanceProfilerFilterData>.Instance;
    private static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

    /// <summary>
    /// Ordered rows of the panel and the single source for applying, saving and layout. Awake hands
    /// this same list object to the viewer's list builder and to the count observer, so it is only
    /// ever mutated in place and never reassigned.
    /// </summary>
    private List<IVisualOperation> visualOperationsPresenters = new List<IVisualOperation>();

    /// <summary>
    /// Row to bring into view on a later frame. Every Spawn method sets it, and Update consumes it
    /// only on a frame when no rebuild is pending.
    /// </summary>
    private IVisualOperation scrollTo = default;

    /// <summary>
    /// Set by spawns, removals, filter changes and SetVisible; Update clears it and runs
    /// RebuildOperationList once, however many changes came in during the frame.
    /// </summary>
    private bool needRebuildList;
    private State _currentState;

    private FilterEnum filterValue;
    /// <summary>
    /// Row whose visual operation the action-type dropdown will replace. It is set when a row's
    /// change-operation button is clicked and stays set until another row is picked.
    /// </summary>
    private IVisualOperation targetForChangeVisualOperation = null;

    private IGestureHandler dropdownBlocker;
    private WidthChangeObserver scrollContentWidthObserver;
    /// <summary>
    /// Appearance set offered as "update selected" in the save dropdown. It is filled from outside
    /// through SetAppearanceSetAsSetToUpdate, usually in answer to
    /// RefreshAppearanceSetToUpdateRequested.
    /// </summary>
    private vim.AppearSet setToUpdate;
    private MoreThanZeroVOpsObserver moreThanZeroVOpsObs;
    /// <summary>
    /// Reused option list: RefreshDropdownSaveSet clears and refills it every time the save
    /// dropdown opens.
    /// </summary>
    private List<DropdownOptions> saveAppearanceSetOptions = new List<DropdownOptions>();
    private PropsHelper.InputWindow.Connector inputWindowConnector = new InputWindow.Connector($"AppearanceProfiler");
    /// <summary>
    /// Changing the state also switches the footer buttons. In EDIT, Cancel and Apply are shown and
    /// Reapply is hidden; in VIEW, only Reapply is shown.
    /// </summary>
    private State currentState
    {
        get => _currentState;
        set
        {
            _currentState = value;
            viewer.ButtonCancel.gameObject.SetActive(value == State.EDIT);
            viewer.ButtonApply.gameObject.SetActive(value == State.EDIT);
            viewer.ButtonReapply.gameObject.SetActive(value == State.VIEW);
        }
    }

    /// <summary>
    /// Raised with a selection condition when the user asks to test which objects a row selects.
    /// </summary>
    public event Action<ralveto.Project.Props5.Search.Condition> OnTestSelection;
    /// <summary>
    /// Raised when the save dropdown opens, before its options are built, so a listener can call
    /// SetAppearanceSetAsSetToUpdate in time for the third option.
    /// </summary>
    public event Action RefreshAppearanceSetToUpdateRequested;
    /// <summary>
    /// Raised with the loaded search set when the user picks "open in find objects" in the
    /// broken-link warning.
    /// </summary>
    public event Action<vim.MarkerSearchSet> OnOpenSearchSetInFindObjectsRequest;

    /// <summary>
    /// Builds one gesture blocker from two parts: the fixed dropdowns, and a dynamic handler that
    /// asks each presenter for its current blocking rects through GetDynamicGesturesBlockers.
    /// </summary>
    private void Awake()
    {
        var dropdownBlocker = new PropsHelper.DropdownGestureBlocker(viewer.DropdownActionType, viewer.DropdownOptions,
                            viewer.DropdownAddNewOperation, viewer.PhasesDropdown, viewer.DropdownTransparencyPicker);
        var dynamicGesturesHandler = new DynamicGesturesHandler5().Init(GetDynamicGesturesBlockers).SetActive(true);
        this.dropdownBlocker = new MultiGestureHandler(dropdownBlocker, dynamicGesturesHandler);


        // The controller reacts to visual-state changes in the scene and clears its rows when the
        // scene closes.
        SceneBuilder.OnChangedVisualState += TreeModel_ChangeVisualStateHandler;
        SceneLoader.Instance.SceneClosed += SceneLoader_CloseSceneHandler;

        viewer.PhasesDropdownBtn.onClick.AddListener(PhaseDropdown_ClickHandler);

        // The list builder sees presenter additions and removals because it wraps this same list
        // instance.
        viewer.listBuilder.LinkList(new ui6.ElementsHolderCustom<AppProfiler.IVisualOperation>(visualOperationsPresenters));
        viewer.listBuilder.IsActive = true;

        viewer.FilterGroup.OnChangeState += HandleChangeFilterType;

        viewer.ButtonCancel.onClick.AddListener(btnCancel_ClickHandler);
        viewer.ButtonApply.onClick.AddListener(ButtonApply_ClickHandler);
        viewer.ButtonReapply.onClick.AddListener(ButtonReapply_ClickHandler);
        viewer.buttonAddRule.BeforeOpening += AddRuleButton_ClickHandler;
        viewer.ButtonClearAll.onClick.AddListener(btnClearAll_ClickHandler);

        // The content width is polled in Update through Tick; a change re-measures
        // property-condition rows, whose height depends on width.
        scrollContentWidthObserver = new WidthChangeObserver(viewer.ScrollRect.content);
        scrollContentWidthObserver.OnChanged += WidthObserver_OnChanged;
        // Starting in VIEW state sets the initial button visibility through the property setter.
        currentState = State.VIEW;

        InitToolbar();

        // The count check runs again on every visible frame. The handler enables Reapply, Clear
        // All and Save only while there is at least one row, and Save also needs change operations
        // to be allowed in the loaded project.
        moreThanZeroVOpsObs = new MoreThanZeroVOpsObserver(visualOperationsPresenters);
        moreThanZeroVOpsObs.SetHandlerAndRefresh(value =>
        {
            viewer.ButtonReapply.interactable = value;
            viewer.ButtonClearAll.interactable = value;
            viewer.ButtonSaveAppearanceSet.interactable = value && !LoadedProject.AllChangeOperationsDisabled();
        });

        RebuildVisualOperationsDropdown();

        // The action-type dropdown labels are localized, so they are rebuilt whenever the language
        // changes.
        Singleton<SettingsService>.Instance.CurrentSettings.OnCurrentLanguageWasChanged += new Action<SupportedLanguageEnum>((settings.SupportedLanguageEnum lang) =>
        {
            OnLanguageChangeHandler();
        });
    }

    private void OnLanguageChangeHandler()
    {
        RebuildVisualOperationsDropdown();
    }

    /// <summary>
    /// Order matters here: a pending rebuild takes the frame and scrolling waits. For example, a
    /// spawn sets both flags; the first frame rebuilds the list and the next frame scrolls, after
    /// the list builder has laid out the new row.
    /// </summary>
    private void Update()
    {
        if (!isActive)
        {
            return;
        }

        moreThanZeroVOpsObs.Update();
        scrollContentWidthObserver.Tick();

        if (needRebuildList)
        {
            needRebuildList = false;
            RebuildOperationList();
        }
        else if (scrollTo != null)
        {
            ScrollToElement(scrollTo);
            scrollTo = null;
        }
    }

    public void SetAppearanceSetAsSetToUpdate(vim.AppearSet presenter)
    {
        setToUpdate = presenter;
    }

    /// <summary>
    /// Reports whether the shared presenter list has any rows. Value is recomputed from the list
    /// count at construction and on every Update call from the controller.
    /// </summary>
    private class MoreThanZeroVOpsObserver : EventedPropertyGet<bool>
    {
        private List<IVisualOperation> presenters;
        public MoreThanZeroVOpsObserver(List<IVisualOperation> presenters) : base(false)
        {
            this.presenters = presenters;
            Refresh();
        }

        public void Update()
        {
            Refresh();
        }

        private void Refresh()
        {
            Value = presenters.Count > 0;
        }
    }

    /// <summary>
    /// Choices the broken-search-set warning popup can return to its caller.
    /// </summary>
    public enum PopupResult
    {
        OK,
        OpenInFindObjects,
        SelectAnotherSet,
    }

    /// <summary>
    /// Reapplies the scene's visual operations when any of them refers to one of the changed user
    /// attributes, so rows based on those attributes are evaluated again. This only happens in VIEW
    /// state, because in EDIT the panel holds unapplied rows. The scan stops at the first match.
    /// </summary>
    public static async void OnUserAttribsChanged(List<ralveto.db.UserAttrib> userAttribs)
    {
        if (Instance.currentState == State.VIEW)
        {
            var vops = treeModel.GetVisualOperations();
            bool containsAttrib = false;

            foreach (var vop in vops)
            {
                containsAttrib = await vopContainsAttrib(vop);

                if (containsAttrib)
                {
                    break;
                }
            }

            if (containsAttrib)
            {
                await HelperV5.SetVisualOperationsAsync_WithBlockerUI(vops, true);
            }
        }
        // A visual operation matches when any top-level condition of its selection matches.
        // Property conditions are compared directly, and set conditions are searched through their
        // expression tokens.
        async Task<bool> vopContainsAttrib(VisualOperation vop)
        {
            bool containsAttrib = false;

            foreach (var condition in vop.Selection.Items)
            {
                if (condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Property)
                {
                    var propCondition = condition as PropertyCondition;
                    containsAttrib = propConditionContainsAttrib(propCondition);
                }
                else if (condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Set)
                {
                    var setCondition = condition as SetCondition;
                    containsAttrib = await setConditionContainsAttrib(setCondition);
                }

                if (containsAttrib)
                {
                    break;
                }
            }

            return containsAttrib;

            // A set condition without an embedded set (for example one that only holds a
            // reference) counts as not matching.
            async Task<bool> setConditionContainsAttrib(SetCondition setCondition)
            {
                bool containsAttrib = false;
                if (setCondition.set != null)
                {
                    containsAttrib = await setContainsAttrib(setCondition.set);
                }
                return containsAttrib;
            }

            // Walks the set's expression tokens and recurses into nested set conditions.
            // Non-condition tokens are skipped, and the loop stops at the first matching token.
            async Task<bool> setContainsAttrib(ralveto.Project.Props5.Search.Set set)
            {
                bool containsAttrib = false;

                foreach (var token in set.Expression)
                {
                    if (token.Type == ralveto.Project.Props5.Search.Set.TokenEnum.Condition)
                    {
                        if (token.condition.ConditionType == ralveto.Project.Props5.Search.ConditionEnum.Property)
                        {
                            var propCondition = token.condition as PropertyCondition;
                            containsAttrib = propConditionContainsAttrib(propCondition);
                        }
                        else if (token.condition.ConditionType == ConditionEnum.Set)
                        {
                            containsAttrib = await setConditionContainsAttrib(token.condition as SetCondition);
                        }
                    }

                    if (containsAttrib)
                    {
                        break;
                    }
                }

                return containsAttrib;
            }

            // A property condition matches when both its internal category name and its internal
            // property name equal those of some changed attribute. For example, Category.Internal
            // "Dims" with Property.Internal "Len" matches an attribute with category_name "Dims"
            // and name "Len".
            bool propConditionContainsAttrib(PropertyCondition propCondition)
            {
                bool containsAttrib = false;

                foreach (var userAttrib in userAttribs)
                {
                    if (propCondition.Category.Internal == userAttrib.category_name &&
                        propCondition.Property.Internal == userAttrib.name)
                    {
                        containsAttrib = true;
                        break;
                    }
                }

                return containsAttrib;
            }
        }
    }

    /// <summary>
    /// Static entry point that forwards to the singleton instance, so callers do not need a
    /// reference to the controller.
    /// </summary>
    public static void DoVisualOperationS(VisualOpData op)
    {
        Instance.DoVisualOperation(op);
    }

    /// <summary>
    /// VIEW means the rows mirror what is applied in the scene; EDIT means the rows hold changes
    /// that have not been applied yet.
    /// </summary>
    private enum State
    {
        VIEW,
        EDIT
    }
    private void InitToolbar()
    {
        viewer.ButtonSaveAppearanceSet.BeforeOpening += RefreshDropdownSaveSet;
    }

    /// <summary>
    /// The options are rebuilt every time the dropdown opens. The "update selected" entry appears
    /// only while setToUpdate is set, with the set's name formatted into its label.
    /// </summary>
    private void RefreshDropdownSaveSet()
    {
        RefreshAppearanceSetToUpdateRequested?.Invoke();

        saveAppearanceSetOptions.Clear();
        saveAppearanceSetOptions.Add(new DropdownOptions(UserText.AP_SaveAsNewAppearnceSet, null, null, OnSaveAsNewAppearanceSetClicked));
        saveAppearanceSetOptions.Add(new DropdownOptions(UserText.AP_UpdateExistingAppearanceSet, null, null, OnUpdateExistingAppearanceSet));

        if (setToUpdate != null)
        {
            saveAppearanceSetOptions.Add(new DropdownOptions(string.Format(UserText.AP_UpdateSelectedAppearanceSet, setToUpdate.Name), null, null, OnUpdateSelectedAppearanceSet));
        }

        viewer.DropdownSaveAppearanceSet.SetOptions(saveAppearanceSetOptions);
    }

    /// <summary>
    /// Asks for a name, then builds a new appearance set from the current rows and registers it
    /// with an order slot after the existing sets. Sharing with everyone is only offered by the
    /// checkbox popup, which is used when the project is not local and template management is
    /// enabled.
    /// </summary>
    private void OnSaveAsNewAppearanceSetClicked()
    {
        Action<string, bool> onEnterName = (string name, bool shared) =>
        {
            var appearSet = new vim.AppearSet(name);
            appearSet.share = shared ? vim.AppearSet.ShareEnum.Everyone : vim.AppearSet.ShareEnum.Personal;
            AddCurrentOperationsToAppSet(appearSet, (set) => {
                AddAppeanceSetAndRefreshOrderMap(new List<vim.AppearSet>() { set });
                });
        };

        bool isCanManageAT = !LoadedProject.Instance.IsLocal && GlobalObservers.isManageAppearanceTemplatesEnabled.Value;
        if (isCanManageAT)
        {
            Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithCheckbox(UserText.AP_NewAppearanceTemplate, UserText.AP_EnterNewATName,
              UserText.AP_CreateSharedATCheckboxCaption, false, onEnterName);
        }
        else
        {
            Singleton<SSet.InputPopupWithCheckbox>.Instance.OpenWithInfo(UserText.AP_NewAppearanceTemplate, UserText.AP_EnterNewATName,
                UserText.AP_CantCreateSharedATCaption, onEnterName);
        }
    }

    /// <summary>
    /// Adds the sets, then gives each set not already in the order map the next free index after
    /// the current maximum, and reorders. For example, with a map of {A:0, B:3} and one new set C,
    /// the maximum is 3, it is bumped to 4, and C gets 4. With an empty map, new sets start at 0.
    /// </summary>
    private void AddAppeanceSetAndRefreshOrderMap(List<vim.AppearSet> sets)
    {
        var resultInfo = vim.Marker.api.AppearSets.Add(sets);

        if (resultInfo.IsOk)
        {
            Dictionary<Guid, int> map = vim.Marker.api.AppearSets.GetOrderMap();
            int maxOrderIndex = 0;

            foreach (var pair in map)
            {
                // Sets whose GUID already has an order entry are dropped from the list, so only
                // sets without an entry get new indices.
                sets.RemoveAll(s => s.GUID == pair.Key);
                maxOrderIndex = Mathf.Max(pair.Value, maxOrderIndex);
            }

            // The bump is skipped on an empty map, so that the first set takes index 0 instead of
            // 1.
            if (map.Count > 0)
            {
                maxOrderIndex++;
            }

            for (int i = 0; i < sets.Count; i++)
            {
                map.Add(sets[i].GUID, maxOrderIndex + i);
            }

            vim.Marker.api.AppearSets.Reorder();
        }
        else
        {
            Debug.LogError("Can't add new appearSets. Reason: " + resultInfo.ToString());
        }
    }

    /// <summary>
    /// Only the first picked set is updated from the current rows, and it is then written back
    /// through Change.
    /// </summary>
    private void OnUpdateExistingAppearanceSet()
    {
        Action<AppearanceSetPicker.SelectionResult> onAppearanceSetPicked = (AppearanceSetPicker.SelectionResult result) =>
        {
            if (result.IsOk)
            {
                AddCurrentOperationsToAppSet(result.Sets[0], set =>
                {
                    vim.Marker.api.AppearSets.Change( new List<vim.AppearSet>(){set} );
                });
            }
        };

        AppearanceSetPicker.Instance.Open(false, onAppearanceSetPicked, false);
    }

    private void OnUpdateSelectedAppearanceSet()
    {
        if (setToUpdate != null)
        {
            AddCurrentOperationsToAppSet(setToUpdate, set =>
            {
                vim.Marker.api.AppearSets.Change(new List<vim.AppearSet>() { set });
            });
        }
    }

    /// <summary>
    /// Collects the current rows into visual operations, has the scene builder turn them into
    /// references and stored operations, and on success writes both into the set before calling the
    /// callback. On failure the set is left unchanged and the callback is not called.
    /// </summary>
    private async void AddCurrentOperationsToAppSet(vim.AppearSet appSet, Action<vim.AppearSet> onSuccessCallback)
    {
        var operations = new List<VisualOperation>();

        foreach (var presenter in visualOperationsPresenters)
        {
            // Rows flagged for removal before applying are left out of the saved set, just as
            // Apply drops them.
            if (!presenter.NeedRemoveBeforeApply)
            {
                var vop = presenter.GetOperation();
                // A linked selection is rebuilt into a new operation from the same selection and a
                // copy of the operation data before it is stored.
                if (vop.Selection.IsLink)
                {
                    SmartSelection selection = (vop.Selection);
                    if (selection != null)
                    {
                        vop = VisualOperation.SafeCreate(selection, VisualOpData.CreateFromOP(vop));
                    }
                }

                operations.Add(vop);
            }
        }

        // This token source is never cancelled here, so preparation always runs to the end.
        var cancelTokenSource = new CancellationTokenSource();
        var result = await SceneBuilder.Instance.VisualOperationsPrepareForSaveToAppearSet(operations, cancelTokenSource.Token);

        if (result.resInfo.IsOk)
        {
            appSet.refs = result.refs;
            appSet.visual_operations = result.visual_operations;

            onSuccessCallback?.Invoke(appSet);
        }
    }

    /// <summary>
    /// A change in hidden state, color, transparency or required state rebuilds the rows from the
    /// tree model and returns to VIEW, which drops any unapplied edits. Other changes, and any
    /// change while the panel is hidden, are ignored.
    /// </summary>
    private void TreeModel_ChangeVisualStateHandler(ChangedVisualState states)
    {
        if (treeModel != null)
        {
            if (!isActive)
            {
                return;
            }

            if (states.Hidden || states.Color || states.Transparency || states.Require)
            {
                RefreshVisualOpListAndEnableViewMode();
            }
        }
    }

    /// <summary>
    /// The rows are replaced with the tree model's current operations, and the panel is then marked
    /// as matching the scene.
    /// </summary>
    private void RefreshVisualOpListAndEnableViewMode()
    {
        var vops = treeModel.GetVisualOperations();
        VibOperationToAPOperations(vops);
        EnableViewMode();
    }

    private void SceneLoader_CloseSceneHandler()
    {
        RemoveAllOperations();
    }
    /// <summary>
    /// Opening the panel reloads the rows from the scene and asks for a rebuild, so filter flags
    /// are recomputed on the next frame. The phases bar is shown only when phases exist. Hiding the
    /// panel does nothing here.
    /// </summary>
    public void SetVisible(bool value)
    {
        if (value)
        {
            needRebuildList = true;
            RefreshVisualOpListAndEnableViewMode();
            viewer.PhasesBar.SetActive(PhaseLoader.HasPhases);
        }
        
    }

    /// <summary>
    /// A rebuild is requested only when the filter really changes.
    /// </summary>
    void HandleChangeFilterType(FilterEnum value)
    {
        if (filterValue != value)
        {
            filterValue = value;
            needRebuildList = true;
        }
    }

    private void btnCancel_ClickHandler()
    {
        OnCancelEdit();
        HotKeysInteract();
    }

    /// <summary>
    /// Discards edits by reloading the rows from the tree model.
    /// </summary>
    private void OnCancelEdit()
    {
        RefreshOperationListFromTreeModel();
        EnableViewMode();
        HotKeysInteract();
    }

    private async void ButtonReapply_ClickHandler()
    {
        await ApplyAllOperations_WithBlockerUI(true);
        HotKeysInteract();
    }

    private async void ButtonApply_ClickHandler()
    {
        await ApplyAllOperations_WithBlockerUI(true);
        HotKeysInteract();
    }
    /// <summary>
    /// Clearing removes every row and then applies the empty list, so the scene's visual operations
    /// are cleared as well.
    /// </summary>
    private async void btnClearAll_ClickHandler()
    {
        RemoveAllOperations();
        await ApplyAllOperations_WithBlockerUI(true);
        HotKeysInteract();
    }

    /// <summary>
    /// Each property-condition row is re-measured at the new content width. The list is marked
    /// dirty only if at least one height really changed, and every row still refreshes its layout.
    /// </summary>
    private void WidthObserver_OnChanged()
    {
        bool needSetListDirty = false;
        float width = scrollContentWidthObserver.Value;

        foreach (var presenter in visualOperationsPresenters)
        {
            if (presenter is PropertyConditionPresenter propConPresenter)
            {
                float height = propConPresenter.height;
                propConPresenter.RefreshHeightByWidth(width);

                if (!needSetListDirty && !Mathf.Approximately(propConPresenter.height, height))
                {
                    needSetListDirty = true;
                }
            }

            presenter.RefreshLayout();
        }

        if (needSetListDirty)
        {
            viewer.listBuilder.SetDirty();
        }
    }

    /// <summary>
    /// The phase list is reloaded each time the button is clicked. The dropdown is sized to the
    /// button's width and opened against it, and choosing a phase only updates the label text.
    /// </summary>
    void PhaseDropdown_ClickHandler()
    {
        var options = new List<DropdownOptions>();
        List<PhaseData> phases = PhaseLoader.LoadPhases();

        foreach (var phase in phases)
        {
            // Each option's callback captures its own local copy of the phase.
            PhaseData curPhase = phase;
            options.Add(new DropdownOptions(phase.Name, null, null, () => PhaseDropdown_SelectPhase(curPhase)));
        }

        float width = (viewer.PhasesDropdownBtn.transform as RectTransform).rect.width;
        viewer.PhasesDropdown.SetWidth(width);
        viewer.PhasesDropdown.SetOptions(options);
        viewer.PhasesDropdown.OpenByRectangleButton(viewer.PhasesDropdownBtn.transform as RectTransform);
    }

    void PhaseDropdown_SelectPhase(PhaseData data)
    {
        viewer.PhasesCurrentLabel.text = data.Name;
    }

    void RebuildDropdownAddNewOperation()
    {
        var list = new List<DropdownOptions>()
        {
            new DropdownOptions(UserText.AP_CurrentSelection, null, null, CurrentSelection_ClickHandler),
            new DropdownOptions(UserText.AP_SearchSet, null, null, SearchSet_ClickHandler),
            new DropdownOptions(UserText.AP_PropertyCondition, null, null, PropertyCondition_ClickHandler),
            new DropdownOptions(UserText.AP_ApperanceTemplate, null, null, AppearanceTemplatesClickHandler),
        };

        viewer.DropdownAddNewOperation.SetOptions(list);
    }


    private void AddRuleButton_ClickHandler()
    {
        HotKeysInteract();
        RebuildDropdownAddNewOperation();
    }

    private void AppearanceTemplatesClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.AppearanceTemplate);
    }

    private void CurrentSelection_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.CustomSelection);
        Statistics.AddStat(StatActionType.AppearanceProfilerCurrentSelection);
    }

    private void SearchSet_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.SearchSet);
        Statistics.AddStat(StatActionType.AppearanceProfilerSearchSet);
    }

    private void PropertyCondition_ClickHandler()
    {
        HandlerCreateNewOperation(ConditionType.PropertyCondition);
        Statistics.AddStat(StatActionType.AppearanceProfilerPropertyCondition);
    }

    /// <summary>
    /// Unknown condition types fall through to the current-selection path.
    /// </summary>
    void HandlerCreateNewOperation(ConditionType type)
    {
        switch (type)
        {
            case ConditionType.SearchSet:
                AddSearchSetFromSearchSetPicker(null);
                break;

            case ConditionType.PropertyCondition:
                AddPropertyConditionOperation();
                break;

            case ConditionType.AppearanceTemplate:
                AddAppearanceTemplatesFromPicker();
                break;

            case ConditionType.CustomSelection:
            default:
                AddCurrentSelection(VisualOperationEnum.None);
                break;
        }
    }

    /// <summary>
    /// Shows a notice and adds nothing when nothing is selected. Otherwise it creates a row for the
    /// current selection with no operation yet, which the user then picks from the action dropdown.
    /// </summary>
    private void AddCurrentSelection(VisualOperationEnum op)
    {
        if (treeModel.CountSelected == 0)
        {
            MessageBoxPopup.Instance.ShowInformation(UserText.AP_NoSelectedItems);
            return;
        }
        var selection = treeModel.GetCurrentSelection();
        var vop = VisualOperation.SafeCreate(selection, VisualOpData.NONE);
        TrySpawn(vop);
        EnableEditMode();
    }

    /// <summary>
    /// The picker callback queues the loading as a cancellable threading operation, so loading the
    /// sets runs under the waiting window.
    /// </summary>
    private void AddAppearanceTemplatesFromPicker()
    {
        AppearanceSetPicker.Instance.Open(true, (AppearanceSetPicker.SelectionResult result) =>
        {
            if (result.IsOk)
            {
                WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Add appear sets",
                    (CancellationToken token) => LoadAppearSetsVopsAndAddIt(token, result.Sets));
            }
        }, true);
    }

    /// <summary>
    /// Adding is all or nothing. If loading any set fails, or cancellation is requested after a set
    /// is loaded, the method returns before spawning anything, so no partial rows appear.
    /// Operations with no visual effect (None) are skipped.
    /// </summary>
    private async Task LoadAppearSetsVopsAndAddIt(CancellationToken token, List<vim.AppearSet> sets)
    {
        if (SceneBuilder.Instance == null)
        {
            Debug.LogError("Can't get instance of scene builder");
            return;
        }

        var vops = new List<VisualOperation>();

        foreach (var set in sets)
        {
            var result = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(token, set);
            if (result.resInfo.IsOk)
            {
                vops.AddRange(result.visual_operations);
            }
            else
            {
                Debug.LogError($"Can't load visual operations of {set.Name} set");
                return;
            }

            if (token.IsCancellationRequested)
                return;
        }

        foreach (var vop in vops)
        {
            if (vop.Op != VisualOperationEnum.None)
            {
                TrySpawn(vop);
            }
        }

        EnableEditMode();
    }

    // If insertIn is -1 spawn in end of list
    private void AddSearchSetFromSearchSetPicker(VisualOpData? vopData, Action onSearchSetCreated = null, int insertIn = -1)
    {
        bool needMinimalReturn = insertIn == -1;

        SearchSetPicker.Instance.Open(true, needMinimalReturn, (SearchSetPicker.PickerResult data) =>
        {
            onSearchSetCreated?.Invoke();

            foreach (var set in data.Sets)
            {
                var setRef = vim.Marker.api.SearchSets.GetSetRef(set);
                VisualOperation vop;
                var items = new List<Condition>(){new SetCondition(setRef, null)};
                var selection = new SmartSelection(SmartSelectionCondition.ModeEnum.Selected, items);


                // Converting a row keeps its existing operation data; adding a new row starts with
                // no operation.
                if (vopData.HasValue)
                {
                    vop = VisualOperation.SafeCreate(selection, vopData.Value);
                }
                else
                {
                    vop = VisualOperation.CreateNone(selection);
                }
                
                var setStatus = set.Status;
                var linkStatus = SearchSetStatusToLinkStatus(setStatus);
                TrySpawnSearchSetPresenter(vop, setRef, linkStatus, insertIn, addedFromSearcSetPicker: true);
            }
            EnableEditMode();
        }, null);
    }

    /// <summary>
    /// Converts by numeric value, so the two enums must keep matching member values.
    /// </summary>
    private LinkFoundStatusEnum SearchSetStatusToLinkStatus(MarkerSearchSet.SearchSetStatus status)
    {
        return (LinkFoundStatusEnum)status;
    }

    /// <summary>
    /// Adds an empty property-condition row using the default flags, no pruning and elements only.
    /// The user fills in the category, property and value in the row.
    /// </summary>
    private void AddPropertyConditionOperation()
    {
        PropertyConditionData data = default;
        PropertyCondition propCondition = new PropertyCondition(
            default(PropertyCondition.FlagsEnum),
            null,
            null,
            null,
            PropertyCondition.TestEnum.not_equals);
        var items = new List<Condition>() { propCondition };
        var mode = SmartSelectionCondition.ModeEnum.Selected;
        var selection = new SmartSelection(mode, items);
        VisualOperation vop = VisualOperation.SafeCreate(selection, VisualOpData.NONE);
        var flags = HelperV5.GetDefaultPropertyConditionFlags();
        SpawnPropertyConditionPresenter(vop, data, flags, isPrune:false, isElementOnly: true);
        EnableEditMode();
    }


    /// <summary>
    /// Flag, prune and elements-only handlers of an earlier call are dropped before this call adds
    /// its own, so only the presenter opened last is changed.
    /// </summary>
    void BuildSettingsDropdown(IVisualOperation presenter)
    {
        var list = new List<DropdownOptions>()
        {
            new DropdownOptions(UserText.AP_TestSelection, null, null, () => Settings_TestSelection_ClickHandler(presenter)),
            new DropdownOptions(UserText.Duplicate, null, null, () => Settings_Duplicate_ClickHandler(presenter)),
            new DropdownOptions(UserText.AP_ToPropertyCondition, null, null, () => Settings_ToPropertyCondition_ClickHandler(presenter), 1),
            new DropdownOptions(UserText.AP_ToCurrentSelection, null, null, () => Settings_ToCurrentSelection_ClickHandler(presenter), 1),
            new DropdownOptions(UserText.AP_ToSearchSet, null, null, () => Settings_ToSearchSet_ClickHandler(presenter), 1),
        };


        if (presenter is PropertyConditionPresenter propCondition)
        {
            viewer.DropdownOptionsPropCondFlagComponent.SetIsActive(true);
            viewer.DropdownOptionsPropCondFlagComponent.OnClose();
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleFlag += (flag) => Settings_OnToggleFlag_Handler(presenter, flag);
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleIsPrune += () => Settings_OnToggleIsPrune_Handler(propCondition);
            viewer.DropdownOptionsPropCondFlagComponent.OnToggleElementsOnly += () => Settings_OnToggleElementsOnly_Handler(propCondition);

            viewer.DropdownOptionsPropCondFlagComponent.RefreshFlags(propCondition.Flags);
            viewer.DropdownOptionsPropCondFlagComponent.SetIsPrune(propCondition.IsPrune);
            viewer.DropdownOptionsPropCondFlagComponent.SetElementsOnly(propCondition.ElementsOnly);
        }
        else
        {
            viewer.DropdownOptionsPropCondFlagComponent.SetIsActive(false);
        }

        viewer.DropdownOptions.SetOptions(list);
    }

    /// <summary>
    /// Flips pruning on the row, mirrors the new value in the dropdown and marks the panel as
    /// edited.
    /// </summary>
    private void Settings_OnToggleIsPrune_Handler(PropertyConditionPresenter propCondition)
    {
        propCondition.IsPrune = !propCondition.IsPrune;
        viewer.DropdownOptionsPropCondFlagComponent.SetIsPrune(propCondition.IsPrune);
        EnableEditMode();
    }

    private void Settings_OnToggleElementsOnly_Handler(PropertyConditionPresenter propCondition)
    {
        propCondition.ElementsOnly = !propCondition.ElementsOnly;
        viewer.DropdownOptionsPropCondFlagComponent.SetElementsOnly(propCondition.ElementsOnly);
        EnableEditMode();
    }

    /// <summary>
    /// XOR toggles only the clicked bit. For example, flags 0b0101 toggled with 0b0001 become
    /// 0b0100, and toggled again become 0b0101.
    /// </summary>
    void Settings_OnToggleFlag_Handler(IVisualOperation presenter, PropertyCondition.FlagsEnum flag)
    {
        if (presenter is PropertyConditionPresenter propCondition)
        {
            PropertyCondition.FlagsEnum flags = propCondition.Flags;
            flags ^= flag;

            propCondition.SetFlags(flags);
            viewer.DropdownOptionsPropCondFlagComponent.RefreshFlags(flags);
        }
    }

    /// <summary>
    /// Search-set rows go through the broken-link check first. For other rows, a selection whose
    /// only item is null is tested as an empty Selected-mode selection.
    /// </summary>
    void Settings_TestSelection_ClickHandler(IVisualOperation presenter)
    {
        SmartSelection selection = presenter.GetOperation().Selection;

        if (presenter is AppProfiler.SearchSetPresenter searchSetPresenter)
        {
            SearchSetTestSelection(searchSetPresenter);
        }
        else
        {
            if (selection.Items.Count == 1 && selection.Items[0] == null)
            {
                CallTestSelection(new SmartSelection(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>()));
            }
            else
            {
                CallTestSelection(selection);
            }
        }
    }

    /// <summary>
    /// The selection's mode and items are wrapped into a condition for listeners to test against
    /// the scene.
    /// </summary>
    private void CallTestSelection(SmartSelection selection)
    {
        var testSelection = new SmartSelectionCondition(selection.Mode, selection.Items);
        OnTestSelection.Invoke(testSelection);
    }

    /// <summary>
    /// The copy is inserted right after the original at index + 1. Property-condition data is
    /// cloned, so editing the copy's fields does not change the original's. Presenter types without
    /// a case here add no copy, but the panel still enters EDIT.
    /// </summary>
    void Settings_Duplicate_ClickHandler(IVisualOperation presenter)
    {
        int index = visualOperationsPresenters.IndexOf(presenter);
        if (index == -1)
        {
            Debug.LogError("Can't find data");
            return;
        }

        var operation = presenter.GetOperation();

        switch (presenter.ConditionType)
        {
            case ConditionType.CustomSelection:
                SpawnCustomSelectionPresenter(operation, index + 1);
                break;

            case ConditionType.PropertyCondition:
                PropertyConditionPresenter propPresenter = presenter as PropertyConditionPresenter;
                PropertyConditionData data = propPresenter.PropConditionData.Clone();
                SpawnPropertyConditionPresenter(operation, data, propPresenter.Flags, propPresenter.IsPrune, propPresenter.ElementsOnly, index + 1);
                break;

            case ConditionType.SearchSet:
                AppProfiler.SearchSetPresenter searcSetPresenter = presenter as AppProfiler.SearchSetPresenter;
                TrySpawnSearchSetPresenter(operation, searcSetPresenter.setRef, searcSetPresenter.LinkFoundStatus, index + 1);
                break;
        }
        EnableEditMode();
    }

    /// <summary>
    /// The new row is inserted at the old row's index, which pushes the old row down by one;
    /// removing it then leaves the new row in its place. The converted row starts with default
    /// flags, no pruning and elements only.
    /// </summary>
    void Settings_ToPropertyCondition_ClickHandler(IVisualOperation presenter)
    {
        int index = visualOperationsPresenters.IndexOf(presenter);
        VisualOperation op = presenter.GetOperation();
        SpawnPropertyConditionPresenter(op, default, HelperV5.GetDefaultPropertyConditionFlags(), false, true, index);
        RemovePresenter(presenter);
        EnableEditMode();
    }

    /// <summary>
    /// Keeps the row's operation but swaps its selection for the current one, in the same slot.
    /// Nothing changes when the selection is empty.
    /// </summary>
    void Settings_ToCurrentSelection_ClickHandler(IVisualOperation presenter)
    {
        if (treeModel.CountSelected == 0)
        {
            MessageBoxPopup.Instance.ShowInformation(UserText.AP_NoSelectedItems);
            return;
        }
        int index = visualOperationsPresenters.IndexOf(presenter);
        VisualOperation op = presenter.GetOperation();
        var newSelection = treeModel.GetCurrentSelection();
        VisualOperation newOp = op.CopyWithOtherSelection(newSelection);
        TrySpawn(newOp, index);
        RemovePresenter(presenter);
        EnableEditMode();
    }

    /// <summary>
    /// The old row is removed only inside the picker callback, so closing the picker without
    /// choosing leaves the row as it was.
    /// </summary>
    void Settings_ToSearchSet_ClickHandler(IVisualOperation presenter)
    {
        int index = visualOperationsPresenters.IndexOf(presenter);

        VisualOperation op = presenter.GetOperation();
        Action onSearchSetCreated = () => { RemovePresenter(presenter); };

        AddSearchSetFromSearchSetPicker(VisualOpData.CreateFromOP(op), onSearchSetCreated, index);
    }

    /// <summary>
    /// Called from Awake and on every language change, so the labels follow the current language.
    /// </summary>
    void RebuildVisualOperationsDropdown()
    {
        var _ = filterData.OperationList;

        var options = new List<DropdownOptions>(name.Length);
        filterData.BuildVisualOptionsList(options, VisualOperationDropdown_OnSelect, 0, false);
        viewer.DropdownActionType.SetOptions(options);
    }

    /// <summary>
    /// Does nothing unless a row was chosen for editing. Color and transparency open a further
    /// picker that fills the row later, isolate-in-transparency uses its default data, and every
    /// other type takes parameterless data at once.
    /// </summary>
    void VisualOperationDropdown_OnSelect(VisualOperationEnum type)
    {
        if (targetForChangeVisualOperation != null)
        {
            if (type == VisualOperationEnum.Color)
            {
                CallColorPicker();
            }
            else if (type == VisualOperationEnum.Transparent)
            {
                CallTransparencyMenu();
            }
            else if (type == VisualOperationEnum.IsolateInTransparency)
            {
                FillTargetOperation(VisualOpData.DefaultIsolateInTransparency());
            }
            else
            {
                VisualOpData op = VisualOpData.CreateParametless(type);
                FillTargetOperation(op);
            }
        }
    }

    /// <summary>
    /// Starts from the row's own color when the row already applies a color, and otherwise from the
    /// last used color. Reset writes a ResetColor operation into the row, and hiding the picker
    /// changes nothing.
    /// </summary>
    void CallColorPicker()
    {
        Action onHide = () => { };
        Action onReset = () => { FillTargetOperation(VisualOpData.CreateParametless(VisualOperationEnum.ResetColor)); };
        Action<Color32> onColorPickedDo = (color) =>
        {
            FillTargetOperation(VisualOpData.CreateColor(color));
        };

        Color32? currentColor = null;
        if (targetForChangeVisualOperation != null && targetForChangeVisualOperation.visualOperation == VisualOperationEnum.Color)
        {
            VisualOperation op = targetForChangeVisualOperation.GetOperation();
            currentColor = op.Color;
        }

        if (currentColor.HasValue)
        {
            ColorPickerScreen.Instance.Open(currentColor.Value, onHide, onReset, onColorPickedDo);
        }
        else
        {
            ColorPickerScreen.Instance.OpenWithLastUsedColor(onHide, onReset, onColorPickedDo);
        }
    }

    /// <summary>
    /// The transparency menu opens next to the action-dropdown element that was clicked last, or at
    /// the mouse when there is none.
    /// </summary>
    private void CallTransparencyMenu()
    {
        var transparencyDropdownMenu = viewer.DropdownTransparencyPicker;

        List<DropdownOptions> options = TransparencyV5.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparencyPicked);

        transparencyDropdownMenu.SetOptions(options);
        RectTransform proxyElement = viewer.DropdownActionType.LastClickedElement;

        if (proxyElement != null)
        {
            transparencyDropdownMenu.OpenByRectWithoutOffsets(proxyElement.transform as RectTransform);
        }
        else
        {
            transparencyDropdownMenu.OpenByMouse();
        }
    }

    private void HandleResetTransparencyPicked()
    {
        FillTargetOperation(VisualOpData.CreateParametless(VisualOperationEnum.ResetTransparency));
    }

    private void HandleTransparencyPicked(TransparencyV5.Level level)
    {
        FillTargetOperation(VisualOpData.CreateTransparency(level));
    }

    /// <summary>
    /// Writes the chosen operation into the row chosen for editing and marks the panel as edited.
    /// If the current filter would hide the new operation, the filter switches to All so the edited
    /// row stays visible.
    /// </summary>
    void FillTargetOperation(VisualOpData opData)
    {
        targetForChangeVisualOperation.SetOperation(opData);
        viewer.listBuilder.SetDirty();
        EnableEditMode();

        if (filterData.IsFiltered(opData.op, filterValue))
        {
            viewer.FilterGroup.SetValue(FilterEnum.All);

        }
    }

    void StartChangingVisualOperation(AppProfiler.IVisualOperation element)
    {
        targetForChangeVisualOperation = element;
    }

    /// <summary>
    /// Iterates from the end because RemovePresenter removes from the same list.
    /// </summary>
    void RemoveAllOperations()
    {
        for (int i = visualOperationsPresenters.Count - 1; i >= 0; i--)
        {
            RemovePresenter(visualOperationsPresenters[i]);
        }
    }

    /// <summary>
    /// Only flags each row as hidden or shown by the current filter; rows are never removed.
    /// Applying and saving still include filtered rows.
    /// </summary>
    void RebuildOperationList()
    {
        if (!isActive)
        {
            return;
        }

        for (int i = 0; i < visualOperationsPresenters.Count; i++)
        {
            visualOperationsPresenters[i].isFiltered = !EqualOperationToFilter(visualOperationsPresenters[i].visualOperation);
        }

        viewer.listBuilder.SetDirty();
    }

    /// <summary>
    /// Every spawn follows the same pattern: subscribe the row's events with closures that capture
    /// the new row, append it or insert it at insertIn, then mark it for scrolling and request a
    /// rebuild.
    /// </summary>
    CustomSelectionPresenter SpawnCustomSelectionPresenter(VisualOperation data, int insertIn = -1)
    {
        var operation = new CustomSelectionPresenter
            (data, viewer.OperationBodyPrefab, viewer.DropdownOptions, viewer.DropdownActionType);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => CustomSelectionPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);

        if (insertIn == -1)
        {
            visualOperationsPresenters.Add(operation);
        }
        else
        {
            visualOperationsPresenters.Insert(insertIn, operation);
        }

        scrollTo = operation;
        needRebuildList = true;

        return operation;
    }

    private void CustomSelectionPresenter_ClickOnTitleArea(CustomSelectionPresenter presenter)
    {
        CallTestSelection(presenter.GetOperation().Selection);
    }

    /// <summary>
    /// Rows from the search-set picker, or with a linked selection, get a search-set presenter tied
    /// to setRef; anything else is shown as a plain custom-selection row.
    /// </summary>
    private IVisualOperation TrySpawnSearchSetPresenter(VisualOperation data, ralveto.Project.Props5.Search.SetRef setRef, LinkFoundStatusEnum linkFoundStatus, int insertIn = -1, bool addedFromSearcSetPicker = false)
    {
        IVisualOperation presenter = null;

        if (addedFromSearcSetPicker || (data.Selection?.IsLink ?? false))
        {
            presenter = SpawnSearchSetPresenter(data, setRef, linkFoundStatus, insertIn);
        }
        else
        {
            presenter = SpawnCustomSelectionPresenter(data, insertIn);
        }
        return presenter;
    }

    private AppProfiler.SearchSetPresenter SpawnSearchSetPresenter(VisualOperation data, ralveto.Project.Props5.Search.SetRef setRef, LinkFoundStatusEnum linkFoundStatus, int insertIn = -1)
    {
        var operation = new AppProfiler.SearchSetPresenter
            (data, setRef, viewer.OperationBodyPrefab, viewer.DropdownOptions, viewer.DropdownActionType, linkFoundStatus);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => SearchSetPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);
        operation.OnWarningButtonClicked += () => SearchSetPresenter_WarningButton_ClickHandler(operation);

        if (insertIn == -1)
        {
            visualOperationsPresenters.Add(operation);
        }
        else
        {
            visualOperationsPresenters.Insert(insertIn, operation);
        }

        scrollTo = operation;
        needRebuildList = true;

        return operation;
    }

    /// <summary>
    /// Builds the warning text for a search-set row. For a set that is still found, it shows the
    /// set's status and one of two follow-up lines, the second used when the link goes from shared
    /// to personal. For a set that is not found, it offers only "select another set", plus the
    /// set's former folder path when one is known.
    /// </summary>
    private void SearchSetPresenter_WarningButton_ClickHandler(AppProfiler.SearchSetPresenter presenter)
    {
        var setRef = presenter.setRef;
        // A row without a reference has no loaded set and goes through the not-found branch.
        vim.MarkerSearchSet mss = setRef == null ? null : vim.Marker.api.SearchSets.GetLoaded(setRef, true);

        Action<PopupResult> popupResult = (PopupResult result) =>
        {
            Debug.LogWarning($"Close warning window with result {result}");

            switch (result)
            {
                case PopupResult.OpenInFindObjects:
                    OnOpenSearchSetInFindObjectsRequest?.Invoke(mss);
                    break;
                case PopupResult.SelectAnotherSet:
                    Settings_ToSearchSet_ClickHandler(presenter);
                    break;
            }
        };

        bool canOpenInFindObjects = true;

        StringBuilder sb = new StringBuilder();

        if (presenter.LinkFoundStatus != LinkFoundStatusEnum.NotFound && mss != null)
        {
            sb.AppendLine(HelperV5.searchSetStatusUtil.GetNodeStatusString(mss));
            sb.AppendLine();

            if (mss.Status == MarkerSearchSet.SearchSetStatus.LinkFromSharedToPersonal)
            {
                sb.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_LinkToSharedSet, mss.Name));
            }
            else
            {
                sb.AppendLine(string.Format(UserText.AP_WarningWindow_DefaultAdditionalText, mss.Name));
            }
        }
        else
        {
            canOpenInFindObjects = false;
            string removedSetPath = BuildRemovedSetPath(presenter.setRef);

            sb.AppendLine(UserText.AP_WarningWindow_MainText_SearchSetCouldNotBeFound);
            sb.AppendLine();

            if (string.IsNullOrWhiteSpace(removedSetPath))
            {
                sb.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_InRootFolder, presenter.GetSetName()));
            }
            else
            {
                sb.AppendLine(string.Format(UserText.AP_WarningWindow_AdditionalText_WithPath, presenter.GetSetName(), removedSetPath));
            }
        }

        OpenWarningPopup(sb.ToString(), canOpenInFindObjects, popupResult);
    }

    /// <summary>
    /// With find-objects allowed there are three buttons (select another set, open in find objects,
    /// OK); otherwise there are two. OK always just closes the popup.
    /// </summary>
    private void OpenWarningPopup(string text, bool canOpenInFindObject, Action<PopupResult> popupResult)
    {
        InterruptionViewParams decisionParams = default;
        decisionParams.iconType = IconTypeEnum.Warning;

        if (canOpenInFindObject)
        {
            decisionParams.DecisionTitle1 = UserText.AP_WarningWindow_SelectAnotherSet;
            decisionParams.DecisionReaction1 = () => popupResult?.Invoke(PopupResult.SelectAnotherSet);

            decisionParams.DecisionTitle2 = UserText.AP_WarningWindow_OpenInFindObjects;
            decisionParams.DecisionReaction2 = () => popupResult?.Invoke(PopupResult.OpenInFindObjects);

            decisionParams.DecisionTitle3 = UserText.OK;
            decisionParams.DecisionReaction3 = () => { };
        }
        else
        {
            decisionParams.DecisionTitle1 = UserText.AP_WarningWindow_SelectAnotherSet;
            decisionParams.DecisionReaction1 = () => popupResult?.Invoke(PopupResult.SelectAnotherSet);

            decisionParams.DecisionTitle2 = UserText.OK;
            decisionParams.DecisionReaction2 = () => { };
        }

        MessageBoxPopup.Instance.ShowMessage(text, decisionParams);
    }

    private void OpenWarningPopupWithUnfindedSet()
    {

    }

    /// <summary>
    /// Joins every path element except the last with backslashes, because the last element is the
    /// set's own name. For example, ["Walls", "Ext", "Set1"] gives "Walls\Ext", while a one-element
    /// path gives an empty string, which the caller reports as the root folder.
    /// </summary>
    private string BuildRemovedSetPath(SetRef setref)
    {
        StringBuilder pathSB = new StringBuilder();

        if (setref == null || (setref.Path?.Count ?? 0) == 0)
            return string.Empty;

        for (int i = 0; i < setref.Path.Count - 1; i++)
        {
            if (i != 0)
                pathSB.Append("\\");

            pathSB.Append(setref.Path[i]);
        }

        return pathSB.ToString();
    }

    private void SearchSetPresenter_ClickOnTitleArea(AppProfiler.SearchSetPresenter presenter)
    {
        SearchSetTestSelection(presenter);
    }

    /// <summary>
    /// A broken row shows the warning instead of testing, since its selection cannot be resolved.
    /// </summary>
    void SearchSetTestSelection(AppProfiler.SearchSetPresenter presenter)
    {
        if (presenter.IsBroken)
        {
            SearchSetPresenter_WarningButton_ClickHandler(presenter);
        }
        else
        {
            CallTestSelection(presenter.GetOperation().Selection);
        }
    }

    /// <summary>
    /// The row is created at the current content width so that its first height is already correct
    /// for the list.
    /// </summary>
    private void SpawnPropertyConditionPresenter(VisualOperation data, PropertyConditionData propConditionData,
        PropertyCondition.FlagsEnum flags, bool isPrune ,bool isElementOnly, int insertIn = -1)
    {
        float width = scrollContentWidthObserver.Value;
        var operation = new PropertyConditionPresenter
            (data, propConditionData, flags, 
                viewer.OperationBodyPrefab, viewer.DropdownOptions, viewer.DropdownActionType, width, isPrune, isElementOnly);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);
        operation.OnChangeProperties += () => PropConditionPresenter_ChangeProperties(operation);

        if (insertIn == -1)
        {
            visualOperationsPresenters.Add(operation);
        }
        else
        {
            visualOperationsPresenters.Insert(insertIn, operation);
        }

        scrollTo = operation;
        needRebuildList = true;
    }

    private void SpawnSectionBoxPresenter(VisualOperation data, int insertIn = -1)
    {
        var operation = new SectionBoxPresenter
            (data, viewer.OperationBodyPrefab, viewer.DropdownOptions, viewer.DropdownActionType);
        operation.OnClickRemove += () => OperationPresenter_OnClickRemove(operation);
        operation.OnClickSettings += () => OperationPresenter_OnClickSettings(operation);
        operation.OnClickOnTitle += () => SectionBoxPresenter_ClickOnTitleArea(operation);
        operation.OnChangeOperationClicked += () => OperationPresenter_OnChangeOperationClicked(operation);

        if (insertIn == -1)
        {
            visualOperationsPresenters.Add(operation);
        }
        else
        {
            visualOperationsPresenters.Insert(insertIn, operation);
        }

        scrollTo = operation;
    }

    private void SectionBoxPresenter_ClickOnTitleArea(SectionBoxPresenter presenter)
    {
        CallTestSelection(presenter.GetOperation().Selection);
    }

    /// <summary>
    /// A change to the row's fields can change its wrapped height, so the row is re-measured and
    /// the list marked dirty.
    /// </summary>
    private void PropConditionPresenter_ChangeProperties(PropertyConditionPresenter presenter)
    {
        EnableEditMode();
        presenter.RefreshHeightByWidth(scrollContentWidthObserver.Value);
        viewer.listBuilder.SetDirty();
    }

    private void OperationPresenter_OnClickRemove(IVisualOperation presenter)
    {
        RemovePresenter(presenter);
        EnableEditMode();
    }

    private void OperationPresenter_OnClickSettings(IVisualOperation presenter)
    {
        BuildSettingsDropdown(presenter);
    }

    private void OperationPresenter_OnChangeOperationClicked(IVisualOperation presenter)
    {
        StartChangingVisualOperation(presenter);
    }

    /// <summary>
    /// The row is released after it leaves the list, and a rebuild is requested so the list builder
    /// drops it on the next frame.
    /// </summary>
    private void RemovePresenter(IVisualOperation presenter)
    {
        visualOperationsPresenters.Remove(presenter);
        presenter.Release();
        needRebuildList = true;
    }


    /// <summary>
    /// Returns true when the operation is visible under the current filter.
    /// </summary>
    bool EqualOperationToFilter(VisualOperationEnum action)
    {
        return !filterData.IsFiltered(action, filterValue);
    }

    private void EnableEditMode()
    {
        if (currentState != State.EDIT)
        {
            currentState = State.EDIT;
        }
    }
    /// <summary>
    /// Rows flagged for removal are dropped first, in reverse order, because removal mutates the
    /// list. The remaining non-null operations are then sent in list order. VIEW is set before
    /// awaiting, so the buttons switch at once while the blocking UI runs. The callback runs even
    /// when there is no tree model.
    /// </summary>
    private async Task ApplyAllOperations_WithBlockerUI(bool preserveCurrentSelection, Action callback = null)
    {
        if (treeModel != null)
        {
            for (int i = visualOperationsPresenters.Count - 1; i >= 0; i--)
            {
                if (visualOperationsPresenters[i].NeedRemoveBeforeApply)
                {
                    RemovePresenter(visualOperationsPresenters[i]);
                }
            }

            var vops = new List<VisualOperation>();
            BuildOperationList(vops);

            var setOp = HelperV5.SetVisualOperationsAsync_WithBlockerUI(vops, preserveCurrentSelection);
            EnableViewMode();

            await setOp;
        }

        callback?.Invoke();
    }

    private void EnableViewMode()
    {
        currentState = State.VIEW;
    }

    /// <summary>
    /// Uses the list order as the apply order and skips rows that have no operation.
    /// </summary>
    void BuildOperationList(List<VisualOperation> list)
    {
        list.Clear();
        foreach (IVisualOperation presenter in visualOperationsPresenters)
        {
            var op = presenter.GetOperation();
            if (op != null)
            {
                list.Add(op);
            }
        }
    }

    void RefreshOperationListFromTreeModel()
    {
        if (treeModel != null)
        {
            var vops = treeModel.GetVisualOperations();
            VibOperationToAPOperations(vops);
        }
    }

    /// <summary>
    /// Replaces every row with the given operations, skipping those with no visual effect. The
    /// scroll request left by the spawns is cleared and the list is shown from the top, since a
    /// full reload has no single new row to reveal.
    /// </summary>
    void VibOperationToAPOperations(List<VisualOperation> operations)
    {
        RemoveAllOperations();

        foreach (var vop in operations)
        {
            if (vop.Op != VisualOperationEnum.None)
            {
                TrySpawn(vop);
            }
        }
        scrollTo = null;

        UIHelper.SetTopOffset(viewer.ScrollRect, 0);
    }

    /// <summary>
    /// Picks the presenter from the selection shape. A single set, property or section-box
    /// condition gets its specific presenter; zero or several items, or a set item that is not a
    /// SetCondition, fall back to a custom-selection row. Rows loaded this way as property
    /// conditions always start without pruning and with elements only.
    /// </summary>
    void TrySpawn(VisualOperation vop, int insertIndex = -1)
    {
        if (vop == null)
        {
            Debug.LogError("Get null operation");
            return;
        }

        var items = vop.Selection.Items;
        if (items.Count == 1)
        {
            if (items[0].ConditionType == ConditionEnum.Set)
            {
                SetCondition setCondition = items[0] as ralveto.Project.Props5.Search.SetCondition;
                if (setCondition != null)
                {
                    SpawnSetCondition(vop, setCondition, insertIndex);
                    return;
                }
            }
            else if (items[0].ConditionType == ConditionEnum.Property)
            {
                PropertyCondition propertyCondition = items[0] as ralveto.Project.Props5.Search.PropertyCondition;
                PropertyConditionData data = new PropertyConditionData(propertyCondition);
                SpawnPropertyConditionPresenter(vop, data, propertyCondition.Flags, isPrune:false ,true, insertIndex);
                return;
            }
            else if (items[0].ConditionType == ConditionEnum.SectionBox)
            {
                SpawnSectionBoxPresenter(vop, insertIndex);
                return;
            }
        }

        SpawnCustomSelectionPresenter(vop, insertIndex);
    }

    /// <summary>
    /// A referenced set becomes a search-set row. An embedded set with exactly one expression token
    /// is unwrapped into that token's row, with prune-below and first-object resolution carried
    /// over as the prune and elements-only options. Any other set becomes a custom-selection row.
    /// </summary>
    void SpawnSetCondition(VisualOperation vop, SetCondition condition, int insertIndex = -1)
    {
        if (condition.Ref != null)
        {
            LinkFoundStatusEnum status = vop.Selection.CurrentLinkFoundStatus;
            TrySpawnSearchSetPresenter(vop, condition.Ref, status, insertIndex);
            return;
        }
        else if (condition.set != null && condition.set.Expression != null && condition.set.Expression.Count == 1)
        {
            bool prune = condition.set.IsPruneBelow;
            bool expelem = condition.set.Resolution == ralveto.Project.Props5.Search.Set.ResolutionEnum.FirstObject;
            SpawnExpressions(vop, condition.set.Expression[0], prune, expelem, insertIndex);
            return;
        }

        SpawnCustomSelectionPresenter(vop, insertIndex);
    }

    /// <summary>
    /// Chooses the row for a single expression token by condition type. A token that is not a
    /// condition is logged and no row is added.
    /// </summary>
    void SpawnExpressions(VisualOperation vop, ralveto.Project.Props5.Search.Set.Token token, bool isPrune, bool isElementsOnly, int insertIndex = -1)
    {
        if (token.Type == ralveto.Project.Props5.Search.Set.TokenEnum.Condition)
        {
            if (token.condition is SetCondition)
            {
                SetCondition setCondition = token.condition as SetCondition;
                TrySpawnSearchSetPresenter(vop, setCondition.Ref, vop.Selection.CurrentLinkFoundStatus, insertIndex);
            }
            else if (token.condition is PropertyCondition)
            {
                PropertyCondition propCondition = token.condition as PropertyCondition;
                SpawnPropertyConditionPresenter(vop, new PropertyConditionData(propCondition), propCondition.Flags, isPrune, isElementsOnly, insertIndex);
            }
            else if (token.condition is SectionBoxCondition)
            {
                SpawnSectionBoxPresenter(vop, insertIndex);
            }
            else
            {
                SpawnCustomSelectionPresenter(vop, insertIndex);
            }
        }
        else
        {
            Debug.LogError("Expressions has only " + token.Type + " token");
        }
    }

    void ScrollToElement(IVisualOperation data)
    {
        float offsetTop = 0;
        // The offset is the sum of the heights of the rows above the target. For example, with
        // rows of height 40 and 60 before it, the third row is at 100.
        foreach (var presenter in visualOperationsPresenters)
        {
            if (presenter == data)
            {
                break;
            }
            offsetTop += presenter.height;
        }

        offsetTop -= viewer.ScrollRect.content.rect.width / 2;

        UIHelper.SetTopOffset(viewer.ScrollRect, offsetTop);
    }

    private async void ResetVisualOperations_WithBlockerUI()
    {
        RemoveAllOperations();
        await ApplyAllOperations_WithBlockerUI(true, null);
    }

    /// <summary>
    /// Operations containing a None op are logged but still processed. In VIEW the operations go
    /// straight to the scene without being awaited. In EDIT they are appended as rows and the whole
    /// list is applied, so pending edits are applied with them.
    /// </summary>
    public async void AddVisualOperations_WithBlockerUI(List<VisualOperation> vops, bool preserveCurrentSelection)
    {
        CheckForSelectionOperation(vops);

        if (treeModel != null)
        {
            if (vops != null && vops.Count > 0)
            {
                if (currentState == State.VIEW)
                {
                    HelperV5.AddVisualOperationsAsync_WithBlockerUI(vops, preserveCurrentSelection);
                }
                else
                {
                    foreach (var vop in vops)
                    {
                        TrySpawn(vop);
                    }

                    await ApplyAllOperations_WithBlockerUI(preserveCurrentSelection);
                }
            }
        }
    }

    private void CheckForSelectionOperation(List<VisualOperation> vops)
    {
        var noSelectionOperation = vops.Exists((vop) => vop.Op == VisualOperationEnum.None);
        if (noSelectionOperation)
        {
            Debug.LogError($"Exception: visual operation should not contain selection in it");
        }
    }

    /// <summary>
    /// In VIEW the operation is run directly on the tree model. In EDIT, a non-global operation
    /// becomes a new row for the current selection and everything is applied. A global operation is
    /// run after the pending rows are applied, so it acts on the applied state.
    /// </summary>
    async void DoVisualOperation(VisualOpData op)
    {
        if (op.op == VisualOperationEnum.None)
        {
            Debug.LogError("selection operation can't be here");
        }

        if (treeModel != null)
        {
            if (currentState == State.VIEW)
            {
                await treeModel.DoVisualOperation(op.op, op.color, null);
            }
            else
            {
                if (!SceneBuilder.globalVisualOpertaions.Contains(op.op))
                {
                    var currentSelection = treeModel.GetCurrentSelection();
                    var vop = VisualOperation.SafeCreate(currentSelection, op);
                    TrySpawn(vop);

                    await ApplyAllOperations_WithBlockerUI(true);
                }
                else
                {
                    await ApplyAllOperations_WithBlockerUI(true);
                    await treeModel.DoVisualOperation(op.op, op.color, null);
                }
            }
        }
    }

    /// <summary>
    /// Called by the dynamic gesture handler built in Awake to gather the rects that rows currently
    /// want protected from scene gestures.
    /// </summary>
    void GetDynamicGesturesBlockers(List<RectTransform> list)
    {
        foreach (IVisualOperation presenter in visualOperationsPresenters)
        {
            presenter.GetActiveGesturesBlockers(list);
        }
    }

    public IGestureHandler GetGestureBlocker()
    {
        return dropdownBlocker;
    }

    public event Action OnInteract;
    /// <summary>
    /// Raised after toolbar and button actions so listeners know the user interacted with the
    /// panel.
    /// </summary>
    void HotKeysInteract()
    {
        OnInteract?.Invoke();
    }

    public void Consume(IReusableData inputData)
    {
    }
}
