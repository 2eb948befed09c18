/*
 * Presents the find-items window. It owns the view's condition list, turns that list into a
 * Condition or Set through ConditionBuilder, and hands the result out through its public events
 * for searching, testing a selection or saving search sets. Behaviour that depends on state goes
 * through one IMode at a time, swapped by ChangeCurrentMode: minimized while hidden, regular while
 * shown, and loading while a stored search set is fetched. After a load, a callback returns to
 * regular mode and applies the set through the shared Context. The base presenter's window-state
 * callbacks drive Show and Close, which wire the view events only while the window is visible and
 * active. Button availability comes from AllTrueProps that combine the current mode's buttons flag
 * with the list's validity and, for saving, a global change-operations flag.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using static ralveto.Project;
using Project = ralveto.Project;
using static ralveto.Project.Props5.Search;
using vim;

namespace FindItems
{
    using Marker = vim.Marker;
    public class Manager : BaseWindowPresenter<FindItemsWindow>
    {
        /// <summary>
        /// Passed to every mode the getters create; modes act on the window only through it.
        /// </summary>
        private Context context;
        /// <summary>
        /// Set by the constructor before anything reads it, because the constructor installs the
        /// minimized mode early.
        /// </summary>
        private IMode currentMode;

        /// <summary>
        /// Mirrors currentMode.buttonsAvaliable. ChangeCurrentMode writes it, and the handler set
        /// in the constructor enables or disables the toggles and the flags dropdown to match.
        /// </summary>
        private EventedProperty<bool> currentModeAllowsButtons = new EventedProperty<bool>();

        /// <summary>
        /// Each one combines several boolean properties into a single value, and the handlers set
        /// in the constructor copy that value onto the matching control.
        /// </summary>
        private AllTrueProps saveSetAvailable;
        private AllTrueProps findAvailable;
        private AllTrueProps clearAvailable;

        /// <summary>
        /// True only while the old mode closes and the new one is built; see ChangeCurrentMode.
        /// </summary>
        private bool IsChangingState = false;

        private FindItemsConditionList conditionList => view.conditionList;

        /// <summary>
        /// Its Enabled flag decides whether Find first asks about confusing top-level logicals.
        /// </summary>
        private ConfusingLogicalsWarning confusingLogicalsWarning = new ConfusingLogicalsWarning();

        public Manager() : base(Singleton<FindItemsWindow>.Instance)
        {
            context = new Context(view);

            InitHotkeys();

            // These subscriptions are made once here, unlike the view events in Subscribe, so the
            // broken status of search sets is refreshed even while the window is closed.
            Marker.api.SearchSets.OnAdded += OnAddedNewSets;
            Marker.api.SearchSets.OnChanged += OnChangedSets;
            Marker.api.SearchSets.OnDeleted += OnDeleteSets;

            // Starts minimized, so currentMode exists before Init and before the gates below read
            // the buttons flag; minimized mode reports buttons as unavailable.
            ChangeCurrentMode(MinimizedMode_Getter);

            // The list gets a callback rather than a value, so each manually added condition picks
            // up the flags dropdown state at the moment it is added.
            conditionList.Init(view.PreferredSize.x, GetFlagsForManuallyAddedCondition);

            context.ResetToDefaultState();

            LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectChangedHandler;

            currentModeAllowsButtons.SetHandlerAndRefresh(value =>
            {
                view.pruneBelowResultTgl.SetInteractable(value);
                view.elementsOnlyTgl.SetInteractable(value);

                view.flagsDropdown.Interactable = value;
            });

            // Find is enabled only when the mode allows buttons and the condition list is valid.
            findAvailable = new AllTrueProps(currentModeAllowsButtons, conditionList.IsValidProp);
            findAvailable.SetHandlerAndRefresh(value =>
            {
                view.findAllBtn.interactable = value;
            });

            // Clear is enabled when the mode allows buttons and the list is not in its default
            // state, so clearing a list that is already default is not offered.
            clearAvailable = new AllTrueProps(currentModeAllowsButtons, new PropertyNot(conditionList.IsDefaultStateProp));
            clearAvailable.SetHandlerAndRefresh(value =>
            {
                view.clearBtn.interactable = value;
            });

            // Saving also needs GlobalObservers.isChangeOperationsEnabled to be true.
            saveSetAvailable = new AllTrueProps(GlobalObservers.isChangeOperationsEnabled, currentModeAllowsButtons, conditionList.IsValidProp);
            saveSetAvailable.SetHandlerAndRefresh(value =>
            {
                view.saveAsSetDropdown.Interactable = value;
            });
        }

        /// <summary>
        /// Any project switch resets the context. The set chosen for update is cleared only when a
        /// project is loaded, not when loaded is null.
        /// </summary>
        private void LoadedProject_OnProjectChangedHandler(Project prev, Project loaded)
        {
            context.ResetToDefaultState();

            if (loaded != null)
            {
                view.saveAsSetDropdown.SetSearchSetForUpdate(null);
            }
        }

        /// <summary>
        /// Forwards the choice to the save dropdown; passing null clears it, as the project handler
        /// does.
        /// </summary>
        public void SetSearchSetToUpdate(MarkerSearchSet set)
        {
            view.saveAsSetDropdown.SetSearchSetForUpdate(set);
        }

        public override void RefreshCanvasHack()
        {
            view.layoutElement.RefreshCanvasHack();
        }
        
        /// <summary>
        /// Both the closed state and the visible-but-deactivated state run Close, so the view
        /// events are unhooked and the mode drops to minimized whenever the window is not active.
        /// </summary>
        protected override void EnterClosedState()
        {
            base.EnterClosedState();

            Close();
        }

        protected override void EnterVisibleDeactivatedState()
        {
            base.EnterVisibleDeactivatedState();

            Close();
        }

        protected override void EnterVisibleActiveState()
        {
            base.EnterVisibleActiveState();

            Show();
        }

        /// <summary>
        /// Subscribes first, then replaces only a hidden mode with the regular one.
        /// </summary>
        private void Show()
        {
            Subscribe();

            view.SetVisible(true);

            if (!currentMode.IsVisible)
            {
                ChangeCurrentMode(RegularMode_Getter);
            }
        }

        /// <summary>
        /// Switching a visible mode to minimized closes it, so a search set that is still loading
        /// is cancelled and its result is dropped.
        /// </summary>
        private void Close()
        {
            Unsubscribe();

            view.SetVisible(false);

            if (currentMode.IsVisible)
            {
                ChangeCurrentMode(MinimizedMode_Getter);
            }
        }

        /// <summary>
        /// Every += here has a matching -= in Unsubscribe, so repeated show and close cycles do not
        /// stack handlers.
        /// </summary>
        private void Subscribe()
        {
            view.saveAsSetDropdown.OnInteracted += CallOnInteracted;
            view.saveAsSetDropdown.OnSaveAsNewSetClick += SaveAsNewSetButton_OnClick;
            view.saveAsSetDropdown.OnUpdateExistingSetClick += UpdateExistingButton_OnClick;
            view.saveAsSetDropdown.OnUpdateCurrentSetClick += UpdateCurrentSetButton_OnClick;
            view.saveAsSetDropdown.OnRefreshSetToUpdateRequested += OnRefreshSetToUpdateRequested;

            view.flagsDropdown.OnInteracted += CallOnInteracted;
            view.flagsDropdown.OnToggleConditionFlagState += FlagsDropdown_OnTogglePropertyConditionFlag;

            view.clearBtn.onClick.AddListener(ClearBtn_OnClick);
            view.findAllBtn.onClick.AddListener(FindAllButton_OnClick);
            view.pruneBelowResultTgl.OnClick.AddListener(PruneBelowResultTgl_OnClick);
            view.elementsOnlyTgl.OnClick.AddListener(ElementsOnlyTgl_OnClick);

            conditionList.OnTestSelectionRequested += ConditionList_OnTestSelectionRequested;
            conditionList.OnAddUnpackedSSet += ConditionList_HandleAddUnpackedSSet;
            conditionList.OnAddBoxConditionRequested += ConditionList_OnAddBoxConditionRequested;
            conditionList.OnBoxConditionEditRequested += ConditionList_OnBoxConditionEditRequested;
            conditionList.OnConditionReplaceBySectionBoxRequested += ConditionList_OnConditionReplaceBySectionBoxRequested;
            conditionList.OnConditionReplaceBySearchSetConditionsRequested += ConditionList_OnConditionReplaceBySearchSetConditionsRequested;
            
            conditionList.OnPropertyConditionFlagsChanged += ConditionList_OnPropertyConditionFlagsChanged;
        }

        private void Unsubscribe()
        {
            view.saveAsSetDropdown.OnInteracted -= CallOnInteracted;
            view.saveAsSetDropdown.OnSaveAsNewSetClick -= SaveAsNewSetButton_OnClick;
            view.saveAsSetDropdown.OnUpdateExistingSetClick -= UpdateExistingButton_OnClick;
            view.saveAsSetDropdown.OnUpdateCurrentSetClick -= UpdateCurrentSetButton_OnClick;
            view.saveAsSetDropdown.OnRefreshSetToUpdateRequested -= OnRefreshSetToUpdateRequested;

            view.flagsDropdown.OnInteracted -= CallOnInteracted;
            view.flagsDropdown.OnToggleConditionFlagState -= FlagsDropdown_OnTogglePropertyConditionFlag;

            view.clearBtn.onClick.RemoveListener(ClearBtn_OnClick);
            view.findAllBtn.onClick.RemoveListener(FindAllButton_OnClick);
            view.pruneBelowResultTgl.OnClick.RemoveListener(PruneBelowResultTgl_OnClick);
            view.elementsOnlyTgl.OnClick.RemoveListener(ElementsOnlyTgl_OnClick);

            conditionList.OnTestSelectionRequested -= ConditionList_OnTestSelectionRequested;
            conditionList.OnAddUnpackedSSet -= ConditionList_HandleAddUnpackedSSet;
            conditionList.OnAddBoxConditionRequested -= ConditionList_OnAddBoxConditionRequested;
            conditionList.OnBoxConditionEditRequested -= ConditionList_OnBoxConditionEditRequested;
            conditionList.OnConditionReplaceBySectionBoxRequested -= ConditionList_OnConditionReplaceBySectionBoxRequested;
            conditionList.OnConditionReplaceBySearchSetConditionsRequested -= ConditionList_OnConditionReplaceBySearchSetConditionsRequested;

            conditionList.OnPropertyConditionFlagsChanged -= ConditionList_OnPropertyConditionFlagsChanged;
        }

        /// <summary>
        /// Gesture handling comes from the context, whichever mode is active.
        /// </summary>
        protected override IAdvancedGestureHandler TryGetGestureHandler()
        {
            return context.GestureHandler;
        }

        public override IGestureHandler TryGetGestureBlockerHandler()
        {
            return context.BlockersHandler;
        }

        #region IModeHolder

        /// <summary>
        /// These IModeHolder entry points route through currentMode, so only the regular mode
        /// actually adds conditions; the minimized and loading modes just log.
        /// </summary>
        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            currentMode.AddCondition(targetGroup, condition);
        }

        /// <summary>
        /// Every mode forwards replacement to the context, so this works even while minimized or
        /// loading.
        /// </summary>
        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            currentMode.ReplaceCondition(presenter, condition);
        }

        /// <summary>
        /// Attribute-value conditions start from empty flags rather than the defaults; see
        /// GetFlagsForAttribValuePropertyCondition.
        /// </summary>
        public void AddPropertyConditions(List<ralveto.Project.Props5.AttribValue> attribValues)
        {
            var flags = GetFlagsForAttribValuePropertyCondition();

            currentMode.AddPropertyConditions(attribValues, flags);
        }

        /// <summary>
        /// Switches to regular first, which also closes a loading mode, then lets the context
        /// rebuild the list from the attribute values.
        /// </summary>
        public void RefreshByPropertyConditions(List<ralveto.Project.Props5.AttribValue> attribValues)
        {
            ChangeCurrentMode(RegularMode_Getter);

            var flags = GetFlagsForAttribValuePropertyCondition();
            context.RefreshByPropertyConditions(attribValues, flags);
        }

        /// <summary>
        /// Example: a single set is fetched through loading mode and then applied by
        /// HandleSearchSetLoaded. Three sets are turned into OR-joined tokens and added at once,
        /// with no loading. An empty list leaves only the reset.
        /// </summary>
        public void RefreshBySearchSets(List<MarkerSearchSet> list)
        {
            ChangeCurrentMode(RegularMode_Getter);

            context.ResetToDefaultState();

            if (list.Count == 1)
            {
                // The getter is wrapped in a lambda so the loading mode is created inside
                // ChangeCurrentMode, after the regular mode has closed.
                ChangeCurrentMode(() => LoadingMode_Getter(list[0], HandleSearchSetLoaded));
            }
            else if (list.Count > 0)
            {
                var allTokens = HelperV5.CreateSearchSetsTokensViaOr(list);

                conditionList.TryAddTokens(null, allTokens);
            }
        }

        /// <summary>
        /// Load callback for the single-set case. Returning to regular mode closes the loading mode
        /// before the context applies the set.
        /// </summary>
        private void HandleSearchSetLoaded(Set searchSet)
        {
            ChangeCurrentMode(RegularMode_Getter);

            context.Refresh(searchSet);
        }

        /// <summary>
        /// Wired into every loading mode, whatever its success callback is. It makes no change to
        /// the condition list; it only restores regular mode and shows a warning.
        /// </summary>
        private void HandleSearchSetLoadFailed(MarkerSearchSet mss, ResultInfo result)
        {
            ChangeCurrentMode(RegularMode_Getter);

            Trace.Warning(HelperV5.GetSearchSetLoadErrorCaption(mss, result));
        }

        #endregion

        #region Modes Procs


        /// <summary>
        /// Each call builds a fresh mode on the shared context. ChangeCurrentMode calls these
        /// getters only after it has closed the previous mode.
        /// </summary>
        private ModeMinimized MinimizedMode_Getter()
        {
            var newMode = new ModeMinimized(context);

            return newMode;
        }

        private ModeRegular RegularMode_Getter()
        {
            var newMode = new ModeRegular(context);

            return newMode;
        }

        /// <summary>
        /// Both handlers are attached before ChangeCurrentMode calls Activate, which starts the
        /// request; ModeLoading.Close removes them again.
        /// </summary>
        private ModeLoading LoadingMode_Getter(MarkerSearchSet markerSearchSet, Action<Set> HandleSeachSetLoadFinished)
        {
            var newMode = new ModeLoading(context, markerSearchSet);
            newMode.OnLoadFinished += HandleSeachSetLoadFinished;
            newMode.OnLoadFailed += HandleSearchSetLoadFailed;

            return newMode;
        }


        #endregion

        #region View Callbacks

        /// <summary>
        /// Any add, change or delete of stored sets makes the list recheck its search-set
        /// conditions; the passed list is not used.
        /// </summary>
        private void OnAddedNewSets(List<MarkerSearchSet> obj)
        {
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        private void OnChangedSets(List<MarkerSearchSet> obj)
        {
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        private void OnDeleteSets(List<MarkerSearchSet> obj)
        {
            conditionList.RefreshSearchSetsBrokenStatus();
        }

        /// <summary>
        /// Resets only the condition list, whereas the project handler resets the whole context.
        /// </summary>
        private void ClearBtn_OnClick()
        {
            conditionList.ResetToDefaultState();
        }

        /// <summary>
        /// Unchecked maps to Any; checked keeps only first objects (elements).
        /// </summary>
        private Set.ResolutionEnum CurrentFilter => view.IsElementsOnly ? Set.ResolutionEnum.FirstObject : Set.ResolutionEnum.Any;

        private void FindAllButton_OnClick()
        {
            // The statistic is recorded before the warning check, so it is counted even when the
            // dialog appears.
            Statistics.AddStat(StatActionType.FindElementsByCondition, "elementsOnly", view.IsElementsOnly.ToString());

            if (confusingLogicalsWarning.Enabled && conditionList.CheckHasConfusingTopLevelLogicals())
            {
                // The dialog's answer continues in ProcessConfusingLogicalsResponse, which runs
                // the search whichever answer is given.
                confusingLogicalsWarning.Show(ProcessConfusingLogicalsResponse);
            }
            else
            {
                TryFindAll();
            }
        }

        /// <summary>
        /// All three save handlers raise their event only when a set could be built; on failure
        /// TryGetSetForSave has already shown a warning.
        /// </summary>
        private void SaveAsNewSetButton_OnClick()
        {
            Set set = TryGetSetForSave();
            if (set != null)
            {
                OnCreateSearchSetRequested?.Invoke(set);
            }
        }

        private void UpdateExistingButton_OnClick()
        {
            Set set = TryGetSetForSave();
            if (set != null)
            {
                OnUpdateExistingSearchSetRequested?.Invoke(set);
            }
        }

        private void UpdateCurrentSetButton_OnClick(MarkerSearchSet setToUpdate)
        {
            Set set = TryGetSetForSave();
            if (set != null)
            {
                OnUpdateCurrentSearchSetRequested?.Invoke(set, setToUpdate);
            }
        }

        private void OnRefreshSetToUpdateRequested()
        {
            OnRefreshSetToUpdateRequest?.Invoke();
        }

        /// <summary>
        /// Builds from the single source the list passes in, without the prune and elements-only
        /// options that Find uses.
        /// </summary>
        private void ConditionList_OnTestSelectionRequested(IConditionBuildSource source)
        {
            ConditionBuilder conditionBuilder = new ConditionBuilder();

            var condition = conditionBuilder.TryBuildCondition(source, out string conditionBuildError);
            if (condition == null)
            {
                aux.Trace.Warning(string.Format(UserText.OperationCannotBeExecutedReasonFormat, "\n", conditionBuildError));
            }
            else
            {
                OnTestSelectionRequested?.Invoke(condition);
            }
        }

        /// <summary>
        /// The lambda keeps the requesting group, so the loaded set's conditions go into that group
        /// once loading finishes.
        /// </summary>
        private void ConditionList_HandleAddUnpackedSSet(GroupPresenter group, MarkerSearchSet obj)
        {
            ChangeCurrentMode(() => LoadingMode_Getter(obj, set => HandleAddUnpackedSSetLoaded(group, set)));
        }

        private void ConditionList_OnAddBoxConditionRequested(GroupPresenter group)
        {
            OnAddBoxConditionRequested?.Invoke(group);
        }

        private void ConditionList_OnBoxConditionEditRequested(SectionBoxConditionPresenter presenter)
        {
            OnBoxConditionEditRequested?.Invoke(presenter);
        }

        private void ConditionList_OnConditionReplaceBySectionBoxRequested(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySectionBoxRequested?.Invoke(presenter);
        }

        /// <summary>
        /// Once the user picks a set, it is loaded and its conditions take the place of the given
        /// presenter's condition.
        /// </summary>
        private void ConditionList_OnConditionReplaceBySearchSetConditionsRequested(ISingleConditionPresenter obj)
        {
            SearchSetPicker.Instance.Open(true, false, (SearchSetPicker.PickerResult set) =>
            {
                this.ReplaceWithUnpackedSearchSetCondition(set.Set, obj);
            });
        }

        private void ReplaceWithUnpackedSearchSetCondition(MarkerSearchSet set, ISingleConditionPresenter presenter)
        {
            ChangeCurrentMode(() => LoadingMode_Getter(set, SSet => HandleReplaceConditionWithSSetLoadedConditions(presenter, SSet)));
        }

        private void ConditionList_OnPropertyConditionFlagsChanged()
        {
            context.HandlePropertyConditionFlagChanged();
        }

        private void ProcessConfusingLogicalsResponse(bool shouldRegroup)
        {
            if (shouldRegroup)
            {
                conditionList.RegroupConfusingLogicals();
            }

            TryFindAll();
        }

        /// <summary>
        /// Builds one Condition from the whole list, using prune and the elements-only filter. The
        /// elements-only flag is also passed on separately with the result.
        /// </summary>
        private void TryFindAll()
        {
            ConditionBuilder conditionBuilder = new ConditionBuilder();

            var condition = conditionBuilder.TryBuildCondition(view.conditionList, view.IsPrune, CurrentFilter, out string conditionBuildError);
            if (condition == null)
            {
                aux.Trace.Warning(string.Format(UserText.OperationCannotBeExecutedReasonFormat, "\n", conditionBuildError));
            }
            else
            {
                OnFindAllRequested?.Invoke(condition, view.IsElementsOnly);
            }
        }

        private Set TryGetSetForSave()
        {
            ConditionBuilder conditionBuilder = new ConditionBuilder();

            var set = conditionBuilder.TryBuildSearchSet(view.conditionList, view.IsPrune, CurrentFilter, out string searchSetBuildError);
            if (set == null)
            {
                Trace.Warning(string.Format(UserText.OperationCannotBeExecutedReasonFormat, "\n", searchSetBuildError));
            }

            return set;
        }

        /// <summary>
        /// Manually added conditions start from the default flags, so a flag in the mixed SOME
        /// state keeps its default value.
        /// </summary>
        private PropertyCondition.FlagsEnum GetFlagsForManuallyAddedCondition()
        {
            var originalFlags = HelperV5.GetDefaultPropertyConditionFlags();
            return ModifyFlagsByCurrentButtonsState(originalFlags);
        }

        /// <summary>
        /// Starts from zero, so a flag in the mixed SOME state ends up off; only flags that are
        /// fully set one way in the dropdown are written.
        /// </summary>
        private PropertyCondition.FlagsEnum GetFlagsForAttribValuePropertyCondition()
        {
            var originalFlags = (PropertyCondition.FlagsEnum)0;
            return ModifyFlagsByCurrentButtonsState(originalFlags);
        }

        /// <summary>
        /// Only these three string-comparison flags are looked up in the dropdown; any other bits
        /// come from originalFlags as given.
        /// </summary>
        private PropertyCondition.FlagsEnum ModifyFlagsByCurrentButtonsState(PropertyCondition.FlagsEnum originalFlags)
        {
            var flags = originalFlags;
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueCase);
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths);
            flags = TryModifySingleFlagByCurrentButtonState(flags, PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics);
            return flags;
        }

        /// <summary>
        /// SOME means the conditions disagree, so the flag is left as it is in originalFlags. Any
        /// other state is converted with ToBool and written for that one flag through
        /// HelperV5.ChangePropertyConditionFlagsState.
        /// </summary>
        private PropertyCondition.FlagsEnum TryModifySingleFlagByCurrentButtonState(PropertyCondition.FlagsEnum originalFlags, PropertyCondition.FlagsEnum singleFlag)
        {
            var flags = originalFlags;

            var flagState = view.flagsDropdown.GetConditionFlagState(singleFlag);
            if (flagState != FlagState.SOME)
            {
                flags = HelperV5.ChangePropertyConditionFlagsState(flags, singleFlag, flagState.ToBool());
            }

            return flags;
        }

        /// <summary>
        /// Returning to regular mode closes the loading mode before the context inserts the set's
        /// conditions into the group captured by the request.
        /// </summary>
        private void HandleAddUnpackedSSetLoaded(GroupPresenter group, Set SSet)
        {
            ChangeCurrentMode(RegularMode_Getter);

            context.AddUnpackedSearchset(group, SSet);
        }

        private void HandleReplaceConditionWithSSetLoadedConditions(ISingleConditionPresenter presenter, Set sSet)
        {
            ChangeCurrentMode(RegularMode_Getter);

            context.ReplaceBySearchsetConditions(presenter, sSet);
        }

        /// <summary>
        /// Applies the toggled flag to the conditions in the list. The dropdown state is read again
        /// by the flag getters above when new conditions are added.
        /// </summary>
        private void FlagsDropdown_OnTogglePropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag, FlagState flagState)
        {
            conditionList.SetFlagsStateToConditions(singleFlag, flagState.ToBool());
        }

        /// <summary>
        /// The toggle is flipped by hand from the current view value; IsPrune reads it back when a
        /// condition or set is built.
        /// </summary>
        private void PruneBelowResultTgl_OnClick()
        {
            view.pruneBelowResultTgl.SetState(!view.IsPrune);
        }

        private void ElementsOnlyTgl_OnClick()
        {
            view.elementsOnlyTgl.SetState(!view.IsElementsOnly);
        }

        #endregion

        /// <summary>
        /// Order matters here. The old mode is closed before the getter runs, so a loading mode
        /// turns its loading view off before a new one turns it on, and the buttons flag is updated
        /// before Activate. IsChangingState covers only the close and the creation and is cleared
        /// before Activate. A mode whose Activate leads straight back here, such as a load that
        /// reports synchronously, therefore does not trigger the recursion log.
        /// </summary>
        private void ChangeCurrentMode(Func<IMode> modeGetter)
        {
            if (IsChangingState)
            {
                UnityEngine.Debug.LogError("Change IFindItemsMode recursive");
            }

            IsChangingState = true;

            if (currentMode != null)
            {
                currentMode.Close();
            }

            currentMode = modeGetter();
            currentModeAllowsButtons.Value = currentMode.buttonsAvaliable;

            IsChangingState = false;

            currentMode.Activate();
        }

        /// <summary>
        /// The list's interaction event is hooked once here, outside Subscribe, so it stays wired
        /// while the window is closed.
        /// </summary>
        private void InitHotkeys()
        {
            conditionList.OnInteracted += CallOnInteracted;
        }

        /// <summary>
        /// Hotkeys go to the current mode; only the regular mode passes them on to the context.
        /// </summary>
        protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
        {
            currentMode.Consume(inputData);
        }

        protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
        {
            currentMode.Fill(log);
        }

        #region callbacks

        /// <summary>
        /// Raised only with a non-null Set or Condition; build errors are reported as warnings
        /// instead.
        /// </summary>
        public event Action<Set> OnCreateSearchSetRequested;
        public event Action<Set> OnUpdateExistingSearchSetRequested;
        public event Action<Set, MarkerSearchSet> OnUpdateCurrentSearchSetRequested;
        public event Action OnRefreshSetToUpdateRequest;
        public event Action<Condition, bool> OnFindAllRequested;
        public event Action<Condition> OnTestSelectionRequested;
        public event Action<GroupPresenter> OnAddBoxConditionRequested;
        public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;

        public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;


        #endregion

    }
}
