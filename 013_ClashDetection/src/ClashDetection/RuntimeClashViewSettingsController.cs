/*
 * Holds the runtime clash view settings (scene color, selected and other clash coloring, the
 * property for property coloring, autosave viewpoint, and camera and section box locks) and keeps
 * them in sync with the checkboxes and dropdowns of a view taken from the ClashDetectionWindow
 * singleton. Each setter changes state only when the value differs, then raises its event and
 * refreshes its caption or checkbox. The constructor attaches the three color events to an
 * asynchronous rebuild of the clash view. Setting either lock forces autosave off; releasing both
 * restores the autosave value the user last clicked. When the loaded project changes to none, or a
 * used appearance set is deleted, the affected settings return to their defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;
using vim;
using ralveto.db;
using System;
using ClashDetection;
using ClashDetection.TestPanel;

namespace ClashDetection {
    using Marker = vim.Marker;
    public class RuntimeClashViewSettingsController {
        /// <summary>
        /// Raised by the setters only after a stored value has actually changed; the three color
        /// events also rebuild the clash view through handlers attached at the end of the
        /// constructor.
        /// </summary>
        public event Action OnSceneColorChanged;
        public event Action OnSelectedClashColorChanged;
        public event Action OnOtherClashColorChanged;
        public event Action OnAutoSaveValueChanged;
        public event Action OnLockCameraValueChanged;
        public event Action OnLockSectionBoxValueChanged;

        /// <summary>
        /// The appearance set used when SceneColor is USER_APPEARANCE_TEMPLATE; every other scene
        /// color option stores null here.
        /// </summary>
        public AppearSet SceneAppearanceSet { get; private set; }
        /// <summary>
        /// The appearance set used when SelectedClashColor is USER_APPEARANCE_TEMPLATE; every other
        /// selected color option stores null here.
        /// </summary>
        public AppearSet ClashAppearanceSet { get; private set; }

        public ClashHelper.SceneColor SceneColor { get; private set; }
        public ClashHelper.SelectedClashColor SelectedClashColor { get; private set; }
        public ClashHelper.OtherClashesColor OtherClashesColor { get; private set; }
        /// <summary>
        /// Autosave may stay on while the test is read-only, so this combines it with the edit
        /// right; it is the only public way to read the autosave state.
        /// </summary>
        public bool AutoSaveViewpointAndTestEditable() => AutoSaveViewpoint && canEditCurrentTest.Value;
        /// <summary>
        /// The effective autosave value. Locks can force it to false without changing the user's
        /// remembered choice.
        /// </summary>
        bool AutoSaveViewpoint { get; set; }
        /// <summary>
        /// The value the user last set by clicking the checkbox. Releasing both locks restores it.
        /// </summary>
        private bool autoSaveViewpointUserValue = false;
        public bool LockCamera { get; private set; }
        public bool LockSectionBox { get; private set; }
        /// <summary>
        /// The setters below keep these two flags exclusive: marking one cache valid clears the
        /// other.
        /// </summary>
        public bool IsAppearanceColorsCacheValid { get; private set; }
        public bool IsProprtyColorsCacheValid { get; private set; }

        public Dictionary<string, Color32> stringMeta2color = new Dictionary<string, Color32>();
        /// <summary>
        /// GridsComparer makes two SGrid keys match when their grid pair items match, rather than
        /// when they are the same object.
        /// </summary>
        public Dictionary<SGrid, Color32> gridMeta2color = new Dictionary<SGrid, Color32>(new GridsComparer());

        /// <summary>
        /// The property picked in the popup for BY_PROPERTY coloring. Picking any fixed option from
        /// the selected clash dropdown clears it.
        /// </summary>
        AttribBase selectedProperty;

        ClashTestDataWrapper clashTest;
        /// <summary>
        /// Evented so that a change in edit rights refreshes the autosave checkbox and the save
        /// button.
        /// </summary>
        EventedProperty<bool> canEditCurrentTest = new EventedProperty<bool>(false);

        RuntimeClashViewSettingsView view;

        /// <summary>
        /// The view must be fetched first, because the setters called by RestoreDefaultState write
        /// to its checkboxes and captions.
        /// </summary>
        public RuntimeClashViewSettingsController() {
            this.view = aux.Singleton<ClashDetectionWindow>.Instance.runtimeClashViewSettingsView;
            // This runs before the color change handlers are attached below, so applying the
            // defaults here does not rebuild the clash view.
            RestoreDefaultState();
            // The setters touch the view only when a value changes, so this writes every caption
            // and checkbox explicitly.
            RefreshViewByFields();
            view.AutosaveViewpointChackbox.OnClick.AddListener(AutoSaveViewpointClickedHandler);
            view.LockCameraCheckbox.OnClick.AddListener(LockCameraClickedHandler);
            view.LockSectionBoxCheckbox.OnClick.AddListener(LockSectionBoxClickedHandler);

            view.AppearanceDropdownButton.BeforeOpening += BuildAppearanceDropdownMenu;
            view.HighlightSelectedClashesDropdownButton.BeforeOpening += BuildSelectedClashesColorDropdownMenu;
            view.HighlightUnselectedClashesDropdownButton.BeforeOpening += BuildUnselectedClashesColorDropdownMenu;

            view.ButtonSaveViewpoint.onClick.AddListener(ButtonSaveViewpointClickedHandler);

            TypeHelper.SetHandlerAndRefresh(canEditCurrentTest, CanEditCurrentTest_OnChanged);

            LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
            Marker.api.AppearSets.OnDeleted += this.AppearanceSetsRemovedHandler;
            
            // The handler ignores the flag's value and recomputes the save button from autosave
            // and edit rights. The click handler checks the flag itself.
            TypeHelper.SetHandlerAndRefresh(SceneBuilder.IsBoxCutPresentProp, v=>RefreshButtonSaveViewpointInteractableValue());
            OnSceneColorChanged += SceneColorChangeHandler;
            OnSelectedClashColorChanged += SelectedClashColorChangeHandler;
            OnOtherClashColorChanged += OtherClashColorChangeHandler;
        }

        public void Refresh(ClashTestDataWrapper clashTest) {
            this.clashTest = clashTest;
            // A null test makes the settings read-only. Otherwise editing depends on the rights
            // helper's local-or-locked check.
            canEditCurrentTest.Value = clashTest != null && ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest);
        }

        public GUIGesturesHandler5 GetGestureHandler() => view.GestureHandler;


        /// <summary>
        /// Passing true also clears the other cache flag. Passing false leaves the other flag
        /// unchanged.
        /// </summary>
        public void SetIsAppearanceColorCacheValid(bool value) {
            IsAppearanceColorsCacheValid = value;
            if (value)
                IsProprtyColorsCacheValid = false;
        }

        public void SetIsProprtyColorsCacheValid(bool value) {
            IsProprtyColorsCacheValid = value;
            if (value)
                IsAppearanceColorsCacheValid = false;
        }

        /// <summary>
        /// Builds a new settings object from the current fields on each call, including the
        /// selected property.
        /// </summary>
        public ClashHelper.RuntimeClashViewSettings GetRuntimeClashViewSettings() {
            return new ClashHelper.RuntimeClashViewSettings(this.SceneColor, this.SceneAppearanceSet, this.SelectedClashColor, this.ClashAppearanceSet, this.selectedProperty, this.OtherClashesColor,
                this.LockCamera, this.LockSectionBox);
        }

        void SetSceneColor(ClashHelper.SceneColor color, AppearSet set) {
            // Does nothing when both the color and the set are unchanged. The event fires before
            // the caption is refreshed.
            if (this.SceneColor != color || this.SceneAppearanceSet != set) {
                this.SceneColor = color;
                this.SceneAppearanceSet = set;
                OnSceneColorChanged?.Invoke();
                RefreshSceneColorView();
            }
        }

        void SetSelectedClashColor(ClashHelper.SelectedClashColor color, AppearSet set) {
            if (this.SelectedClashColor != color || this.ClashAppearanceSet != set) {
                this.SelectedClashColor = color;
                this.ClashAppearanceSet = set;
                OnSelectedClashColorChanged?.Invoke();
                RefreshSelectedClashColorView();
                // Calling both setters with false clears both cache flags, so colors are
                // recomputed for the new coloring.
                SetIsAppearanceColorCacheValid(false);
                SetIsProprtyColorsCacheValid(false);
            }
        }

        void SetOtherClashColor(ClashHelper.OtherClashesColor color) {
            if (this.OtherClashesColor != color) {
                this.OtherClashesColor = color;
                OnOtherClashColorChanged?.Invoke();
                RefreshOtherClashColorView();
            }
        }

        void SetAutoSaveViewpointState(bool value, bool byUser) {
            // The user's choice is recorded even when it equals the current state. Programmatic
            // calls (byUser false) keep the remembered choice, so unlocking can restore it later.
            if (byUser)
                autoSaveViewpointUserValue = value;
            if (this.AutoSaveViewpoint != value) {
                this.AutoSaveViewpoint = value;
                // The manual save button is enabled only while autosave is off.
                RefreshButtonSaveViewpointInteractableValue();
                view.AutosaveViewpointChackbox.SetState(value);
                OnAutoSaveValueChanged?.Invoke();
            }
        }

        void SetLockCameraValue(bool value) {
            if (this.LockCamera != value) {
                this.LockCamera = value;
                view.LockCameraCheckbox.SetState(value);
                OnLockCameraValueChanged?.Invoke();
                if (value) {
                    Statistics.AddStat(StatActionType.MenuButtonCameraLockUsed);
                    // Any active lock turns autosave off, because a locked camera or box must not
                    // be overwritten by autosave.
                    TryToLockAutoSaveCheckbox();
                } else {
                    Statistics.AddStat(StatActionType.MenuButtonCameraUnLockUsed);
                    TryToUnlockAutoSaveCheckbox();
                }
            }
        }

        void SetLockSectionBoxValue(bool value) {
            if (this.LockSectionBox != value) {
                this.LockSectionBox = value;
                view.LockSectionBoxCheckbox.SetState(value);
                OnLockSectionBoxValueChanged?.Invoke();
                if (value) {
                    Statistics.AddStat(StatActionType.MenuButtonSectionBoxLockUsed);
                    TryToLockAutoSaveCheckbox();
                } else {
                    Statistics.AddStat(StatActionType.MenuButtonSectionBoxUnLockUsed);
                    TryToUnlockAutoSaveCheckbox();
                }
            }
        }

        void TryToLockAutoSaveCheckbox() {
            // Disables the checkbox first, then forces autosave off without touching the
            // remembered user value.
            RefreshAutosaveInterctable();
            if (LockCamera || LockSectionBox)
                SetAutoSaveViewpointState(false, false);
        }

        void TryToUnlockAutoSaveCheckbox() {
            RefreshAutosaveInterctable();
            // Autosave comes back only when neither lock remains. For example, user on, camera
            // locked (autosave off), camera unlocked with the box unlocked: autosave is on again
            // and the clash view is rebuilt.
            if (!LockCamera && !LockSectionBox) {
                SetAutoSaveViewpointState(autoSaveViewpointUserValue, false);
                if (autoSaveViewpointUserValue) {
                    RefreshClashView();
                }
            }
        }

        void CanEditCurrentTest_OnChanged(bool obj) {
            RefreshAutosaveInterctable();
            RefreshButtonSaveViewpointInteractableValue();
        }

        /// <summary>
        /// The checkbox can be clicked only with both locks off and an editable test.
        /// </summary>
        void RefreshAutosaveInterctable() => view.AutosaveViewpointChackbox.SetInteractable(!LockCamera && !LockSectionBox && canEditCurrentTest.Value);

        void RefreshButtonSaveViewpointInteractableValue() {
            view.ButtonSaveViewpoint.interactable = !AutoSaveViewpoint && canEditCurrentTest.Value;
        }

        /// <summary>
        /// Autosave is reset last. If releasing the locks just restored a user value of true, this
        /// call turns autosave off again, while the remembered value stays as it was.
        /// </summary>
        void RestoreDefaultState() {
            SetSceneColor(ClashHelper.SceneColor.WHITE, null);
            SetSelectedClashColor(ClashHelper.SelectedClashColor.A_B_SOLVED, null);
            SetOtherClashColor(ClashHelper.OtherClashesColor.NONE);
            SetLockSectionBoxValue(false);
            SetLockCameraValue(false);
            SetAutoSaveViewpointState(false, false);
        }

        void RefreshViewByFields() {
            RefreshSceneColorView();
            RefreshSelectedClashColorView();
            RefreshOtherClashColorView();
            view.AutosaveViewpointChackbox.SetState(AutoSaveViewpoint);
            view.LockCameraCheckbox.SetState(LockCamera);
            view.LockSectionBoxCheckbox.SetState(LockSectionBox);
        }

        void RefreshSceneColorView() {
            string caption = string.Empty;
            // Template mode shows the set's name, or an empty caption without a set. Unknown
            // values show the white caption and log an error.
            switch (SceneColor) {
                case ClashHelper.SceneColor.WHITE:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_White;
                    break;
                case ClashHelper.SceneColor.CURRENT:
                    caption = UserText.ClashDetection_RuntimeClashViewSettings_Appearance_Current;
                    break;
                case ClashHelper.SceneColor.USER_APPEARANCE_TEMPLATE:
                    caption = SceneAppearanceSet?.Name ?? string.Empty; ;
                    break;
                default:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_White;
                    UnityEngine.Debug.LogError($"Unhandled appearance type. Apperance.Type: {SceneColor}");
                    break;
            }
            view.AppearanceCaption.text = caption;
        }

        public void SetVisbile(bool value) => view.gameObject.SetActive(value);
        public bool IsVisbile() {
            // activeSelf reports only the view's own flag, so it can be true while a parent object
            // is inactive.
            return view.gameObject.activeSelf;
        }

        void RefreshOtherClashColorView() {
            view.HighlightUnselectedClashesCaption.text = GetCaptionOtherClashColor(OtherClashesColor);
        }

        string GetCaptionOtherClashColor(ClashHelper.OtherClashesColor otherColor) {
            // Unknown values log an error and produce an empty caption.
            switch (otherColor) {
                case ClashHelper.OtherClashesColor.NONE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_NoHighlight;
                case ClashHelper.OtherClashesColor.DIMMED:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Dimmed;
                case ClashHelper.OtherClashesColor.GREY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Grey;
                case ClashHelper.OtherClashesColor.SAME:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Bright;
                default:
                    UnityEngine.Debug.LogError($"Unhandled other color. Type: {otherColor}");
                    return string.Empty;
            }
        }

        void RefreshSelectedClashColorView() {
            view.HighlightSelectedClashesCaption.text = GetCaptionSelectedClashColor(SelectedClashColor);
        }

        string GetCaptionSelectedClashColor(ClashHelper.SelectedClashColor selectedColor) {
            switch (selectedColor) {
                // The two A/B modes show a color count ("3" or "2") followed by the localized
                // word.
                case ClashHelper.SelectedClashColor.A_B_SOLVED:
                    return "3 " + UserText.ClashDetection_ClashIssueViewSettings_Colors;
                case ClashHelper.SelectedClashColor.A_B:
                    return "2 " + UserText.ClashDetection_ClashIssueViewSettings_Colors;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_EachGroupDifferently;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL:
                    return UserText.ClashTestInfo_Grouping_ByLevel;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_GRID:
                    return UserText.ClashTestInfo_Grouping_ByGrid;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM:
                    return UserText.ClashTestInfo_Grouping_ByRoom;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_ByZone;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_AREA:
                    return UserText.ClashTestInfo_Grouping_ByArea;
                case ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_BySpace;
                case ClashHelper.SelectedClashColor.USER_APPEARANCE_TEMPLATE:
                    return ClashAppearanceSet?.Name ?? string.Empty;
                case ClashHelper.SelectedClashColor.BY_PROPERTY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_ByProperty;
                default:
                    UnityEngine.Debug.LogError($"Unhandled selected color type. Type: {selectedColor}");
                    return string.Empty;
            }
        }

        /// <summary>
        /// Toggles the effective value and records the result as the user's choice.
        /// </summary>
        void AutoSaveViewpointClickedHandler() => SetAutoSaveViewpointState(!this.AutoSaveViewpoint, true);

        void LockCameraClickedHandler() => SetLockCameraValue(!LockCamera);

        void LockSectionBoxClickedHandler() => SetLockSectionBoxValue(!LockSectionBox);

        /// <summary>
        /// Rebuilt before every opening, so the template list reflects the appearance sets that
        /// exist at that moment.
        /// </summary>
        void BuildAppearanceDropdownMenu() {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_White, null, null, () => { SetSceneColor(ClashHelper.SceneColor.WHITE, null); }));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_Appearance_Current, null, null, () => { SetSceneColor(ClashHelper.SceneColor.CURRENT, null); }));

            FillWithAppearanceTemplates(options, set => SetSceneColor(ClashHelper.SceneColor.USER_APPEARANCE_TEMPLATE, set));
            view.DropdownMenuWithSearch.SetOptions(options);
        }

        void BuildSelectedClashesColorDropdownMenu() {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();

            // Each call captures its own option. Choosing it clears any property picked earlier.
            void AddOption(ClashHelper.SelectedClashColor option) {
                options.Add(new AppProfiler.DropdownOptions(GetCaptionSelectedClashColor(option),
                                                            null,
                                                            null,
                                                            () => {
                                                                selectedProperty = null;
                                                                SetSelectedClashColor(option, null);
                                                            }));
            }

            AddOption(ClashHelper.SelectedClashColor.A_B_SOLVED);
            AddOption(ClashHelper.SelectedClashColor.A_B);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_AREA);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_GRID);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM);
            AddOption(ClashHelper.SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE);

            // This option opens the property popup instead of applying at once. The coloring
            // changes only when the popup returns a property.
            options.Add(new AppProfiler.DropdownOptions(GetCaptionSelectedClashColor(ClashHelper.SelectedClashColor.BY_PROPERTY),
                                                            null,
                                                            null,
                                                            () => {
                                                                SelectPropertyPopup.Instance.Show(prop => {
                                                                    bool propertyChanged = !Equals(selectedProperty, prop);
                                                                    selectedProperty = prop;
                                                                    // When property coloring is already active with no
                                                                    // template, SetSelectedClashColor would do nothing
                                                                    // because the color and set are unchanged. The cache
                                                                    // reset, event and caption refresh are therefore
                                                                    // done here directly for a new property.
                                                                    if (propertyChanged && SelectedClashColor == ClashHelper.SelectedClashColor.BY_PROPERTY && ClashAppearanceSet == null) {
                                                                        SetIsAppearanceColorCacheValid(false);
                                                                        SetIsProprtyColorsCacheValid(false);
                                                                        OnSelectedClashColorChanged?.Invoke();
                                                                        RefreshSelectedClashColorView();
                                                                    } else {
                                                                        // Switches to property coloring. If that mode and
                                                                        // the same property were already active, this does
                                                                        // nothing.
                                                                        SetSelectedClashColor(ClashHelper.SelectedClashColor.BY_PROPERTY, null);
                                                                    }
                                                                });
                                                            }));

            FillWithAppearanceTemplates(options, set => SetSelectedClashColor(ClashHelper.SelectedClashColor.USER_APPEARANCE_TEMPLATE, set));
            view.DropdownMenuWithSearch.SetOptions(options);
        }

        void FillWithAppearanceTemplates(List<AppProfiler.DropdownOptions> options, Action<AppearSet> selectionHandler) {
            // Each option's action passes its own set to the handler given by the caller.
            foreach (AppearSet appearSet in HelperV5.LoadSortedAppearSetsList()) {
                var currentSet = appearSet;
                options.Add(new AppProfiler.DropdownOptions(appearSet.Name, null, null, () => selectionHandler?.Invoke(currentSet), 1));
            }
        }

        void BuildUnselectedClashesColorDropdownMenu() {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_NoHighlight, null, null, () => { SetOtherClashColor(ClashHelper.OtherClashesColor.NONE); }));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Dimmed, null, null, () => { SetOtherClashColor(ClashHelper.OtherClashesColor.DIMMED); }));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Grey, null, null, () => { SetOtherClashColor(ClashHelper.OtherClashesColor.GREY); }));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Bright, null, null, () => { SetOtherClashColor(ClashHelper.OtherClashesColor.SAME); }));
            // Unlike the other two dropdowns, this one uses the plain menu without search.
            view.DropdownMenu.SetOptions(options);
        }

        void LoadedProject_OnProjectWasChanged(ralveto.Project from, ralveto.Project to) {
            // Only a change to no project resets the settings. Switching between projects keeps
            // them.
            if (to == null) {
                RestoreDefaultState();
            }
        }

        void AppearanceSetsRemovedHandler(List<AppearSet> sets) {
            foreach (AppearSet appearanceSet in sets) {
                // Stops as soon as neither setting uses a template, for example after an earlier
                // set in the list has reset both.
                if (SceneAppearanceSet == null && ClashAppearanceSet == null) return;
                if (SceneAppearanceSet == appearanceSet) RestoreSceneColorToDefaultValue();
                if (ClashAppearanceSet == appearanceSet) RestoreSelectedClashColorToDefaultValue();
            }
        }

        void RestoreSceneColorToDefaultValue() {
            SetSceneColor(ClashHelper.SceneColor.WHITE, null);
        }
        void RestoreSelectedClashColorToDefaultValue() {
            SetSelectedClashColor(ClashHelper.SelectedClashColor.A_B_SOLVED, null);
        }

        void ButtonSaveViewpointClickedHandler() {
            // Without a section box the save is refused with a warning. With a box, the viewpoint
            // is saved only if the test is editable.
            if (!SceneBuilder.IsBoxCutPresentProp.Value) {
                MessageBoxPopup.Instance.ShowWarning(UserText.ClashDetection_RuntimeClashViewSettings_CantSaveViewpointWithoutSectionBox);
                return;
            }
            if (canEditCurrentTest.Value) {
                Statistics.AddStat(StatActionType.MenuButtonSaveViewpoint);
                ClashHelper.TrySaveCameraAndBoxForCurrentClash(true);
            }
        }

        #region colors refresh handling
        void SceneColorChangeHandler() {
            RefreshClashView();
        }

        void SelectedClashColorChangeHandler() {
            RefreshClashView();
        }

        void OtherClashColorChangeHandler() {
            RefreshClashView();
        }

        /// <summary>
        /// The caller does not wait, so the setter that raised the event returns before the view
        /// rebuild finishes.
        /// </summary>
        async void RefreshClashView() => await ClashHelper.SetCurrentClashesV6View_WithBlockerUI();
        #endregion

        #region GridComparer
        /// <summary>
        /// Two grids are equal when both are null, or when both are non-null and their pair items
        /// compare equal with ==. The hash is 7 times the hash of item A plus 13 times the hash of
        /// item B.
        /// </summary>
        public class GridsComparer : IEqualityComparer<SGrid> {
            public bool Equals(SGrid a, SGrid b) {
                var aIsNull = a == null;
                var bIsNull = b == null;
                if (!aIsNull && !bIsNull)
                    return a.GridPair.ItemA == b.GridPair.ItemA && a.GridPair.ItemB == b.GridPair.ItemB;
                return aIsNull == bIsNull;
            }

            public int GetHashCode(SGrid obj) {
                return 7 * obj.GridPair.ItemA.GetHashCode() + 13 * obj.GridPair.ItemB.GetHashCode();
            }
        }
        #endregion
    }
}
