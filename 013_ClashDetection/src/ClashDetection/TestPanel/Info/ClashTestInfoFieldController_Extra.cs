/*
 * Drives the fields of a clash test settings panel. Each controller picks its sub-view from the
 * panel in GetView, builds that sub-view's refresh record from the wrapped clash test in
 * GetViewData, opens an editor popup or dropdown, and writes the user's choice back through
 * ClashTestsManager or IssueAutomationHelper. Single-test controllers hold one
 * ClashTestDataWrapper plus an access checker, while multi-edit controllers hold a list and apply
 * one change to every test in it. SetView subscribes to events that ReleaseView unsubscribes, so
 * the two calls must come in pairs.
 */
using aux;
using Evvirel.Clashes;
using ClashDetection.IssueAutomation;
using info;
using input2;
using project.settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static vim.Marker;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.TestPanel.Info
{
    /// <summary>
    /// Shows the A and B search set captions of one clash test and edits both sides, plus the name,
    /// through EditClashTestPopup.
    /// </summary>
    public class SelectionFieldController : BaseSingleEditFieldController<SelectionEditableInfo.RefreshData, SelectionEditableInfo>
    {
        /// <summary>
        /// Reports whether EditClashTestPopup is on screen; it is exposed to the base class as
        /// IsEditViewVisibleProp.
        /// </summary>
        private PopupVisibilityObserver<EditClashTestPopup> isEditViewVisibleProp = new PopupVisibilityObserver<EditClashTestPopup>();

        /// <summary>
        /// Editing is not blocked without access; TryOpenEditView instead passes the hasAccess flag
        /// on to the popup.
        /// </summary>
        public SelectionFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) 
            : base(data, accessChecker, isBlockEditWhenNoAccess: false)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override SelectionEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.selectionInfo;
        }

        protected override SelectionEditableInfo.RefreshData GetViewData()
        {
            return new SelectionEditableInfo.RefreshData
            {
                firstSelectionCaption = GetSetsCaption(clashTest.SetsA),
                secondSelectionCaption = GetSetsCaption(clashTest.SetsB),
                baseData = GetBaseData()
            };
        }

        /// <summary>
        /// A null or empty list yields UserText.None. Otherwise each set's caption is joined by
        /// ListUtil.FormStringGeneric with a null delimiter argument, so two sets give both display
        /// names in one string.
        /// </summary>
        private string GetSetsCaption(List<SetRef> sets)
        {
            if (sets == null || sets.Count <= 0)
            {
                return UserText.None;
            }
            return ListUtil.FormStringGeneric(sets, null, GetSetCaption);
        }

        private string GetSetCaption(SetRef setRef)
        {
            // The loaded search set is looked up by GUID only for a non-null ref, and the helper
            // receives both the loaded set (possibly null) and the ref itself.
            return HelperV5.TryGetSearchSetDisplayName(setRef == null ? null : vim.Marker.api.SearchSets.GetLoaded(setRef.GUID), setRef);
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            Singleton<EditClashTestPopup>.Instance.OpenToEdit(clashTest, EditClashTestPopup_OnDone, hasAccess);
        }

        /// <summary>
        /// Writes only when the popup reports success. The name is set with a false final flag and
        /// then the customization with a true flag, so the two calls differ in that argument and
        /// run in this order.
        /// </summary>
        private void EditClashTestPopup_OnDone(EditClashTestPopup.EditClashTestResult result)
        {
            if (result.Result)
            {
                // The customization is built only from the two edited side lists.
                ClashTestCustomization customization = new ClashTestCustomization(result.SetsA, result.SetsB);
                ClashTestsManager.Instance.SetClashTestName(clashTest.Data, result.Name, false);
                ClashTestsManager.Instance.SetClashTestCustomization(clashTest.Data, customization, true);
            }
        }

        /// <summary>
        /// The helper returns a flag and a text. The text is used only when the flag is true; null
        /// means no warning is shown.
        /// </summary>
        protected override string GetWarningCaption()
        {
            (bool, string) sidesWarning = CDStateHelper.GetSearchsetABWarning_Info(clashTest.SetsA, clashTest.SetsB);
            if (!sidesWarning.Item1)
            {
                return null;
            }
            return sidesWarning.Item2;
        }
    }

    /// <summary>
    /// Shows whether the level model comes from the test's own customization or from the project's
    /// visual tab model, along with the linked entity's name. It edits through LevelsForClashPopup
    /// and marks the view dirty when the project model changes.
    /// </summary>
    public class LevelModelsFieldController : BaseSingleEditFieldController<LevelModelsEditableInfo.RefreshData, LevelModelsEditableInfo>
    {
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isAnyEditorVisibleProp;

        /// <summary>
        /// There are two editors, the main levels popup and a secondary customization popup; each
        /// gets its own visibility observer.
        /// </summary>
        private PopupVisibilityObserver<LevelsForClashPopup> isMainEditorVisibleProp = new PopupVisibilityObserver<LevelsForClashPopup>();
        private PopupVisibilityObserver<ui5.LevelsCustomizationPopup> isSecondaryEditorVisibleProp = new PopupVisibilityObserver<ui5.LevelsCustomizationPopup>();

        /// <summary>
        /// True while either editor is visible, so the base class treats the field as being edited
        /// in both cases.
        /// </summary>
        private AnyTrueProps isAnyEditorVisibleProp;

        public LevelModelsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) 
            : base(data, accessChecker, isBlockEditWhenNoAccess: true)
        {
            // Built in the constructor because a field initializer cannot reference the other
            // instance fields.
            isAnyEditorVisibleProp = new AnyTrueProps(isMainEditorVisibleProp, isSecondaryEditorVisibleProp);
        }

        protected override LevelModelsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.levelModelsInfo;
        }

        protected override LevelModelsEditableInfo.RefreshData GetViewData()
        {
            string typeCaption, valueCaption;
            EntityIdNamed levelsModelEident;
            // A custom level model reads its link from the test's customization. Otherwise the
            // project setting from VisualTabModelImpl is used, falling back to EntityIdNamed.Empty
            // when no instance exists.
            if (ClashTestHelper.IsCustomLevelModel(clashTest))
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_CustomSetting;
                var levelModel = clashTest.Data.Revision.Customization.LevelModel;
                // LinkIdNamed is nullable here, and Value is read directly in the custom branch.
                levelsModelEident = levelModel.LinkIdNamed.Value;
            }
            else
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_ProjectSetting;
                VisualTabModelImpl visualTabModel = VisualTabModelImpl.Instance;
                levelsModelEident = visualTabModel == null ? EntityIdNamed.Empty : visualTabModel.Level.LinkIdNamed;
            }

            // An empty entity id, a missing SceneProps instance, or a null or empty name all end
            // up as "-". For example, with no visual tab model the id comes from
            // EntityIdNamed.Empty, realValue is null, and the caption shows "-".
            string realValue = levelsModelEident.EntityId.IsEmpty ? null : SceneProps.Instance?.GetEvvirelName(levelsModelEident.EntityId);
            valueCaption = string.IsNullOrEmpty(realValue) ? "-" : realValue;

            return new LevelModelsEditableInfo.RefreshData()
            {
                typeCaption = typeCaption,
                valueCaption = valueCaption,
                baseData = GetBaseData(),
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // The defaults (Default tagging and an empty link) are what the popup gets for a
            // project-setting test; only a custom test pre-fills them from its stored level model.
            var wayOfTagging = clashes.WayOfLevelTaggingEnum.Default;
            EntityIdNamed entityIdNamed = EntityIdNamed.Empty;
            bool isCustom = ClashTestHelper.IsCustomLevelModel(clashTest);
            if (isCustom)
            {
                var currentData = clashTest.Data.Revision.Customization.LevelModel;
                // The stored bool maps back to the enum: true means UseTheLevelAboveTheArtifact,
                // and false means Default.
                wayOfTagging = currentData.IsUseLevelAboveClash ?
                    clashes.WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact :
                    clashes.WayOfLevelTaggingEnum.Default;
                entityIdNamed = currentData.LinkIdNamed.Value;
            }

            LevelsForClashPopup.Instance.Show(
                clashTitle: clashTest.Name,
                isCustomConfiguration: isCustom,
                customWayOfTagging: wayOfTagging,
                customApplyedDescriptor: entityIdNamed,
                applyHandler: EditPopup_OnUserClickApply);
        }

        /// <summary>
        /// The enum is turned back into a bool, with only UseTheLevelAboveTheArtifact giving true.
        /// The view is marked dirty only when the manager reports success, so a failed apply leaves
        /// the shown captions unchanged.
        /// </summary>
        private void EditPopup_OnUserClickApply(bool isCustom, clashes.WayOfLevelTaggingEnum wayOfTagging, EntityIdNamed linkIdNamed)
        {
            var resultInfo = ClashTestsManager.Instance.SetClashTestLevels(
                clashTest.Data,
                isCustom,
                wayOfTagging == clashes.WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact,
                linkIdNamed);
            if (resultInfo.IsOk)
            {
                isViewDirty = true;
            }
        }

        /// <summary>
        /// Null-conditional reads let a test without customization, or a missing visual tab model,
        /// pass null links to the helper. Unlike the selection field, the helper's text is returned
        /// without checking its flag.
        /// </summary>
        protected override string GetWarningCaption()
        {
            var customization = clashTest?.Data?.Revision?.Customization;
            EntityIdNamed? customLinkInfo = customization?.LevelModel.LinkIdNamed;
            EntityIdNamed? projectLinkInfo = VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            var levelsWarning = CDStateHelper.GetLevelsBrokenWarning(customLinkInfo, projectLinkInfo);
            string stringToShow = levelsWarning.Item2;
            return stringToShow;
        }

        /// <summary>
        /// Each SetView adds a handler and each ReleaseView removes one. Calling SetView twice
        /// without a release would subscribe twice.
        /// </summary>
        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();
            VisualTabModelImpl.Instance.OnModelWasChanged -= VisualTabModel_OnChanged;
        }

        /// <summary>
        /// Only the project-setting mode depends on the visual tab model, so a custom-level test
        /// ignores its changes.
        /// </summary>
        private void VisualTabModel_OnChanged()
        {
            if (ClashTestHelper.IsCustomLevelModel(clashTest) == false)
            {
                isViewDirty = true;
            }
        }
    }

    /// <summary>
    /// Shows which metadata kinds a clash test collects, plus any level, grid or zone warnings, and
    /// edits them through ClashMetadataPopup.
    /// </summary>
    public class MetaDataFieldController : BaseSingleEditFieldController<MetaDataEditableInfo.RefreshData, MetaDataEditableInfo>
    {
        private PopupVisibilityObserver<ClashMetadataPopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashMetadataPopup>();

        public MetaDataFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) 
            : base(data, accessChecker, isBlockEditWhenNoAccess: false)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override MetaDataEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.metaDataInfo;
        }

        /// <summary>
        /// Builds two lists: labels for the collected kinds and warning messages. Each becomes one
        /// string, or None or null when the list is empty.
        /// </summary>
        protected override MetaDataEditableInfo.RefreshData GetViewData()
        {
            string metadataCaption;
            string warningCaption;
            var metadataOrNull = clashTest.Data?.Revision?.Customization?.ClashMetadata;
            // A test without metadata shows None and no warning.
            if (metadataOrNull == null)
            {
                metadataCaption = UserText.None;
                warningCaption = null;
            }
            else
            {
                var textsBase = new List<string>();
                var textsWarnings = new List<string>();
                var metadata = metadataOrNull.Value;
                // CollectAll turns on all three labels. For example, with CollectAll false, IsRoom
                // true and IsArea true, the labels are Room and Area.
                if (metadata.CollectAll || metadata.IsRoom)
                {
                    textsBase.Add(UserText.ClashTestInfo_MetaData_Room);
                }
                if (metadata.CollectAll || metadata.IsSpace)
                {
                    textsBase.Add(UserText.ClashTestInfo_MetaData_Space);
                }
                if (metadata.CollectAll || metadata.IsArea)
                {
                    textsBase.Add(UserText.ClashTestInfo_MetaData_Area);
                }

                var levelInfo = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
                var levelInfoProject = VisualTabModelImpl.Instance?.Level.LinkIdNamed;
                var levelWarningInfo = CDStateHelper.GetLevelInfoMetadataWarning(metadata, levelInfo, levelInfoProject);
                // A level case that is in use adds either its warning message or, only when
                // attentionBorder is set, the Level label; otherwise it adds nothing.
                if (levelWarningInfo.usingLevels)
                {
                    if (levelWarningInfo.hasWarning)
                    {
                        textsWarnings.Add(levelWarningInfo.message);
                    }
                    else if(levelWarningInfo.attentionBorder)
                    {
                        textsBase.Add(UserText.ClashTestInfo_MetaData_Level);
                    }
                }

                var gridInfo = clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds;
                var gridInfoProject = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
                // Same pattern for grids, comparing the test's grid links with the project's and
                // passing false as the last argument.
                var gridWarningInfo = CDStateHelper.GetGridInfoMetadataWarning(metadata, gridInfo, gridInfoProject, false);
                if (gridWarningInfo.usingGrids)
                {
                    if (gridWarningInfo.hasWarning)
                    {
                        textsWarnings.Add(gridWarningInfo.message);
                    }
                    else if (gridWarningInfo.attentionBorder)
                    {
                        textsBase.Add(UserText.ClashTestInfo_MetaData_Grid);
                    }
                }

                // Zones are checked only against the project's zone search set; no per-test zone
                // value is read.
                var zoneInfo = VisualTabModelImpl.Instance?.Zones.SearchSetRef;
                var zoneWarningInfo = CDStateHelper.GetZoneInfoMetadataWarning(metadata, zoneInfo, false);
                if (zoneWarningInfo.usingZones)
                {
                    if (zoneWarningInfo.hasWarning)
                    {
                        textsWarnings.Add(zoneWarningInfo.message);
                    }
                    else if (zoneWarningInfo.attentionBorder)
                    {
                        textsBase.Add(UserText.ClashTestInfo_MetaData_Zone);
                    }
                }

                if (textsBase.Count > 0)
                {
                    metadataCaption = ListUtil.FormString(textsBase);
                }
                else
                {
                    metadataCaption = UserText.None;
                }

                if (textsWarnings.Count > 0)
                {
                    // Warnings are joined with newlines, so each one sits on its own line.
                    warningCaption = ListUtil.FormStringGeneric(textsWarnings, delimiter: "\n");
                }
                else
                {
                    warningCaption = null;
                }
            }

            // The base data is rebuilt with the computed warning in place of its own. Any
            // RefreshData field not listed in the initializer takes its default value.
            var baseData = GetBaseData();
            baseData = new ClashTestFieldEditableInfo.RefreshData
            {
                isEditViewOpen = baseData.isEditViewOpen,
                isExpanded = baseData.isExpanded,
                isViewOnly = baseData.isViewOnly,
                warningCaption = warningCaption
            };

            return new MetaDataEditableInfo.RefreshData
            {
                metaDataCaption = metadataCaption,
                baseData = baseData
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            ClashMetadataPopup.Instance.Open(clashTest.Data, hasAccess, MetadataPopup_OnUserSelectionDone);
        }

        /// <summary>
        /// Only a Done result is written; any other result type leaves the test unchanged.
        /// </summary>
        private void MetadataPopup_OnUserSelectionDone(ClashMetadataPopup.Result result)
        {
            if (result.Type == ClashMetadataPopup.eResultType.Done)
            {
                ClashTestsManager.Instance.SetClashTestMetadata(clashTest.Data, result.Metadata, true);
            }
        }
    }

    /// <summary>
    /// Quick action that sets or clears the issue-automation priority on several selected tests at
    /// once through a dropdown. It also forwards toggle input to that dropdown.
    /// </summary>
    public class PriorityAutomationQuickActionController : BaseMultiEditFieldController<PriorityEditableInfo.RefreshData, PriorityEditableInfo>
        , IToggleConsumer
    {
        /// <summary>
        /// The dropdown is set in SetView and cleared in ReleaseView, and it stays null while no
        /// panel is bound.
        /// </summary>
        private PriorityPickerDropdown editView;

        public PriorityAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) 
            : base(clashTests)
        {
        }

        protected override PriorityEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.priorityInfo;
        }

        protected override PriorityEditableInfo.RefreshData GetViewData()
        {
            // No warning text is given for the priority field.
            var fieldRefreshData = GetBaseData(null);

            // isMultiple is true when the tests do not all share one priority; firstPriority
            // receives the value taken from the tests.
            bool isMultiple = !ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetAutomationPriority,
                 (a, b) => IsSamePriority((RefNullable<PriorityEnum>)a, (RefNullable<PriorityEnum>)b), out RefNullable<PriorityEnum> firstPriority);

            // Inherited needs a shared, non-null priority, and every test must have issue
            // automation that lacks an explicit Priority field. For example, two tests sharing a
            // priority where one sets Priority explicitly give false.
            bool isInherited = isMultiple == false && firstPriority != null && clashTests.TrueForAll(CheckPriorityIsInherited);

            return new PriorityEditableInfo.RefreshData
            {
                baseData = fieldRefreshData,
                IsMultiple = isMultiple,
                isInherited = isInherited,
                priorityEnum = isMultiple ? null : firstPriority
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            editView = view.priorityPicker;
            RefNullable<PriorityEnum> firstPriority;
            // This result is not negated: true means every test shares the priority. The picker
            // therefore preselects firstPriority only in that case and null otherwise.
            bool isMultiple = ListUtil.IsSameFields(clashTests, IssueAutomationHelper.GetAutomationPriority,
                (a, b) => IsSamePriority((RefNullable<PriorityEnum>)a, (RefNullable<PriorityEnum>)b), out firstPriority);

            editView.RefreshSelection(isMultiple ? firstPriority : null);
            // These three handlers are removed in ReleaseView, which must be called before the
            // controller is bound to another panel.
            editView.OnExpandedChanged += EditView_OnExpandedChanged;
            editView.OnUserSelectedPriority += EditView_OnUserSelectedPriority;
            editView.OnUserSelectedReset += EditView_OnUserSelectedReset;
        }

        public override void ReleaseView()
        {
            base.ReleaseView();

            editView.OnExpandedChanged -= EditView_OnExpandedChanged;
            editView.OnUserSelectedPriority -= EditView_OnUserSelectedPriority;
            editView.OnUserSelectedReset -= EditView_OnUserSelectedReset;
            editView = null;
        }

        /// <summary>
        /// Opening never fails here. The dropdown is expanded and placed next to the panel's edit
        /// button.
        /// </summary>
        protected override bool TryOpenEditView()
        {
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, view.EditBtnTransform);
            return true;
        }

        /// <summary>
        /// Every selected test gets the same priority. A failure is logged for that test and the
        /// loop goes on, and the picker is refreshed and collapsed either way.
        /// </summary>
        private void EditView_OnUserSelectedPriority(PriorityEnum priority)
        {
            var setRef = new RefNullable<PriorityEnum>(priority);
            foreach (var clashTest in clashTests)
            {
                var resultInfo = IssueAutomationHelper.SetAutomationPriority(clashTest, setRef);
                if (!resultInfo.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation priority for clash test {0} - result {1}",
                        clashTest.Name, resultInfo);
                }
            }
            editView.RefreshSelection(setRef);
            editView.Expanded = false;
        }

        /// <summary>
        /// Passing null clears the explicit priority on each test; failures are logged per test
        /// without stopping the loop.
        /// </summary>
        private void EditView_OnUserSelectedReset()
        {
            foreach (var clashTest in clashTests)
            {
                var resultInfo = IssueAutomationHelper.SetAutomationPriority(clashTest, null);
                if (!resultInfo.IsOk)
                {
                    Debug.LogErrorFormat("Failed to reset issue automation priority for clash test {0} - result {1}",
                        clashTest.Name, resultInfo);
                }
            }
            editView.RefreshSelection(null);
            editView.Expanded = false;
        }

        /// <summary>
        /// Only a collapse counts as closing; expanding does not call the base class.
        /// </summary>
        private void EditView_OnExpandedChanged()
        {
            if (editView.Expanded == false)
            {
                HandleEditViewClosed();
            }
        }

        /// <summary>
        /// A test without issue automation counts as not inherited; one whose automation lacks the
        /// Priority field counts as inherited.
        /// </summary>
        private bool CheckPriorityIsInherited(ClashTestDataWrapper clashTest)
        {
            var issueAutomationOrNull = clashTest.Data?.Revision?.Customization?.IssueAutomation;
            if (issueAutomationOrNull != null)
            {
                return !issueAutomationOrNull.Value.IsExist(SClashesTestIssueAutomation.Field.Priority);
            }
            return false;
        }

        /// <summary>
        /// Two nulls match. Otherwise the values are compared through null-conditional access, so a
        /// null against a set priority is false and two equal priorities are true.
        /// </summary>
        private bool IsSamePriority(RefNullable<PriorityEnum> a, RefNullable<PriorityEnum> b)
        {
            if (a != null || b != null)
            {
                return a?.Value == b?.Value;
            }
            return true;
        }

        /// <summary>
        /// False while no dropdown is bound.
        /// </summary>
        public bool IsActive => editView != null && editView.IsActive;

        public void Consume(IReusableData inputData)
        {
            editView?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Priority quick action");
            editView?.Fill(log);
        }
    }

    /// <summary>
    /// Quick action that sets or clears the issue-automation stamp abbreviation on several selected
    /// tests. It goes through a presenter that fills and drives a list dropdown and raises
    /// OnChangesApplied after each write.
    /// </summary>
    public class StampAutomationQuickActionController : BaseMultiEditFieldController<StampEditableInfo.RefreshData, StampEditableInfo>, IToggleConsumer
    {
        private ListInfoPickerDropdown editView;

        /// <summary>
        /// Raised once per apply or reset, after all tests have been written, whether or not some
        /// writes failed.
        /// </summary>
        public event Action OnChangesApplied;

        /// <summary>
        /// The presenter lives as long as the controller, so its events are wired once in the
        /// constructor, while its view is bound and released with the panel.
        /// </summary>
        private StampInfoPickerPresenter editPresenter = new StampInfoPickerPresenter();

        public StampAutomationQuickActionController(List<ClashTestDataWrapper> clashTests)
            : base(clashTests)
        {
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        protected override StampEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.stampInfo;
        }

        protected override StampEditableInfo.RefreshData GetViewData()
        {
            // isMultiple is true when the tests' stamp abbreviations differ; null and empty stay
            // distinct values here because the comparison is plain string equality.
            bool isMultiple = !ListUtil.IsSameFields(clashTests, GetStampAbbr,
                 (a, b) => IsSameStampAbbr((string)a, (string)b), out string firstStampAbbr);

            string missingInfo = null;
            // A missing-stamp warning is built only for a single shared, non-empty abbreviation
            // that the Stamps service does not know.
            if (!isMultiple && !string.IsNullOrEmpty(firstStampAbbr) && !LSingleton<Stamps>.Instance.IsExistsAbreviation(firstStampAbbr))
            {
                missingInfo = string.Format(UserText.ClashDetection_StampMissing, $"\"{firstStampAbbr}\"");
            }

            var fieldRefreshData = GetBaseData(missingInfo);

            return new StampEditableInfo.RefreshData
            {
                baseData = fieldRefreshData,
                mode = (BaseMultiModeEditableInfo.GetModeFor(string.IsNullOrEmpty(firstStampAbbr) == false, isMultiple)),
                text = firstStampAbbr,
                isInherited = false
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);

            editView = view.stampPicker;
            editPresenter.SetView(editView, view.dropdownItemStamp);
        }

        /// <summary>
        /// The presenter is released before the view reference is cleared and the base class
        /// releases.
        /// </summary>
        public override void ReleaseView()
        {
            editPresenter.ReleaseView();
            editView = null;
            base.ReleaseView();
        }

        protected override bool TryOpenEditView()
        {
            // Each test's non-empty current abbreviation is passed to TryFindOrAddInCollection
            // along with the service list before the dropdown is filled.
            var items = StampSelectableData.GetListFromService();
            foreach (var clashTest in clashTests)
            {
                string stampAbbr = GetStampAbbr(clashTest);
                if (!string.IsNullOrEmpty(stampAbbr))
                {
                    StampSelectableData.TryFindOrAddInCollection(stampAbbr, items);
                }
            }

            // With no items, a warning is traced and false is returned, so the dropdown never
            // opens.
            if (items.Count == 0)
            {
                Trace.Warning(UserText.ThisProjectHasNoStampTemplates);
                return false;
            }

            editPresenter.RefreshItems(items);
            editView.Expanded = true;
            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, view.EditBtnTransform);
            return true;
        }

        /// <summary>
        /// Clicks are applied only while the edit view is open; a click at any other time is logged
        /// as an error and ignored.
        /// </summary>
        private void EditPresenter_OnItemClicked(StampSelectableData stampSelectable)
        {
            if (isEditViewOpen)
            {
                ApplyEditResult(stampSelectable.Abr);
                editView.Expanded = false;
            }
            else
            {
                UnityEngine.Debug.LogError("Unexpected OnItemClicked when editor is not open");
            }
        }

        /// <summary>
        /// Reset writes null, which clears the stamp on every selected test.
        /// </summary>
        private void EditPresenter_OnRestoreClicked()
        {
            if (isEditViewOpen)
            {
                ApplyEditResult(null);
                editView.Expanded = false;
            }
            else
            {
                UnityEngine.Debug.LogError("Unexpected OnRestoreClicked when editor is not open");
            }
        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            HandleEditViewClosed();
        }

        /// <summary>
        /// Applies one abbreviation, or null, to each test in turn. A failure is logged for that
        /// test and does not stop the rest.
        /// </summary>
        private void ApplyEditResult(string stampAbbr)
        {
            foreach (var clashTest in clashTests)
            {
                var resultInfo = IssueAutomationHelper.SetAutomationStamp(clashTest, stampAbbr);
                if (!resultInfo.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation stamp for clash test {0} - result {1}",
                        clashTest.Name, resultInfo);
                }
            }
            OnChangesApplied?.Invoke();
        }

        /// <summary>
        /// Returns the stamp only when the automation record marks the Stamp field as present, and
        /// null otherwise.
        /// </summary>
        private string GetStampAbbr(ClashTestDataWrapper clashTest)
        {
            var issueAutomationOrNull = clashTest.Data?.Revision?.Customization?.IssueAutomation;
            if (issueAutomationOrNull != null)
            {
                if (issueAutomationOrNull.Value.IsExist(SClashesTestIssueAutomation.Field.Stamp))
                {
                    return issueAutomationOrNull.Value.Stamp;
                }
            }
            return null;
        }

        private bool IsSameStampAbbr(string a, string b)
        {
            return a == b;
        }

        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData)
        {
            editPresenter.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Stamp quick action");
            editPresenter.Fill(log);
        }
    }

    /// <summary>
    /// Shows one clash test's name and renames it through the shared input window.
    /// </summary>
    public class TitleFieldController : BaseSingleEditFieldController<TitleEditableInfo.RefreshData, TitleEditableInfo>
    {
        /// <summary>
        /// The connector ties this controller to the shared input window so ReleaseView can close a
        /// window it opened.
        /// </summary>
        private PropsHelper.InputWindow.Connector inputConnector = new PropsHelper.InputWindow.Connector("Clash Test Info: Title Field Controller");
        private PopupVisibilityObserver<PropsHelper.InputWindow> isEditViewVisibleProp = new PopupVisibilityObserver<PropsHelper.InputWindow>();

        public TitleFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, isBlockEditWhenNoAccess: false)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override TitleEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.titleInfo;
        }

        protected override TitleEditableInfo.RefreshData GetViewData()
        {
            return new TitleEditableInfo.RefreshData
            {
                titleCaption = clashTest.Name,
                baseData = GetBaseData()
            };
        }

        /// <summary>
        /// The window is closed before the base release so that an open rename dialog does not
        /// outlive the bound panel.
        /// </summary>
        public override void ReleaseView()
        {
            inputConnector.CallCloseWindow();
            base.ReleaseView();
        }

        /// <summary>
        /// Without access nothing opens, even though edit blocking is off for this field.
        /// </summary>
        protected override void TryOpenEditView(bool hasAccess)
        {
            if (hasAccess)
            {
                PropsHelper.InputWindow.Instance.Show(
                    inputConnector,
                    UserText.ClashTestInfo_Name,
                    string.Empty,
                    string.Empty,
                    null,
                    InputWindow_OnSuccess,
                    null,
                    clashTest.Name);
            }
        }

        /// <summary>
        /// An empty result or the unchanged name is ignored, so only a real rename reaches the
        /// manager.
        /// </summary>
        private void InputWindow_OnSuccess(string result)
        {
            if (!string.IsNullOrEmpty(result) && result != clashTest.Name)
            {
                ClashTestsManager.Instance.SetClashTestName(clashTest.Data, result, true);
            }
        }
    }

    /// <summary>
    /// Produces the caption explaining why several selected tests cannot be edited, or null when
    /// nothing blocks them.
    /// </summary>
    public class MultiSelectPermissionFieldController : BaseFieldController<string, CaptionFillerInfo>
    {
        private List<ClashTestDataWrapper> clashTests;
        private Func<bool> accessChecker;

        public MultiSelectPermissionFieldController(List<ClashTestDataWrapper> clashTests, Func<bool> accessChecker)
        {
            this.accessChecker = accessChecker;
            this.clashTests = clashTests;
        }

        protected override CaptionFillerInfo GetView(ClashTestSettingsPanel view)
        {
            return view.captionFillerInfo;
        }

        /// <summary>
        /// The permission check comes before the lock check. A null checker yields null from the
        /// null-conditional call, which is not false, so the permission message is skipped.
        /// </summary>
        protected override string GetViewData()
        {
            if (accessChecker?.Invoke() == false)
            {
                return UserText.ClashTestInfo_MultiSelect_NotEnoughPermissions;
            }
            // A single test locked by a user is enough to show the locked message.
            if (clashTests.Any(x => x.AccessState == eAccessState.LockedByUser))
            {
                return UserText.ClashTestInfo_MultiSelect_LockedByUsers;
            }
            return null;
        }
    }

    /// <summary>
    /// Shows the number of selected tests. The count is fixed at construction, and the sub-view is
    /// shown while bound and hidden on release.
    /// </summary>
    public class SelectedTestsFieldController : BaseFieldController<int, SelectedTestsInfo>
    {
        private int count;

        public SelectedTestsFieldController(int count)
        {
            this.count = count;
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            this.view.Visible = true;
        }

        public override void ReleaseView()
        {
            // The view is hidden only if one was bound, so a release without a prior SetView does
            // not dereference null.
            if (view != null)
            {
                this.view.Visible = false;
            }
            base.ReleaseView();
        }

        protected override SelectedTestsInfo GetView(ClashTestSettingsPanel view)
        {
            return view.selectedTestsInfo;
        }

        protected override int GetViewData()
        {
            return count;
        }
    }
}
