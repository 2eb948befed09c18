/*
 * Runs a modal popup for editing how clash results are grouped and how groups and clashes are
 * named, returning the outcome through a one-shot callback. Open loads the grouping rules into
 * presenters in the groups list, renders the stored name formats as caption text, and sets which
 * buttons show for edit, view or wizard mode. Each close button takes the stored callback, clears
 * the field and then invokes it. For Done and Back, the rules are converted back from the
 * presenters and the name captions are parsed back into name-format lists. Level, grid and zone
 * rules check project or clash-test settings and show a warning on their presenter.
 */
using System;
using System.Collections.Generic;
using aux;
using clashes;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System.Text;
using ClashDetection.GroupingPopupComponents;
using UnityEngine;
using UnityEngine.Events;
using static vim.Marker;
using static ralveto.Project.Props5;
using input2;
using project.settings;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection
{
    /// <summary>
    /// Also acts as the gesture handler for the popup, so it can forward hover and drag input to
    /// the groups list while the popup is shown.
    /// </summary>
    public class GroupingPopup : GroupingPopupComponents.PopupBase, IGestureHandler
    {
        /// <summary>
        /// Outcome passed to the callback. Grouping and ClashNaming are filled only for Done and
        /// Back; Cancel and SkipAll carry just the Type.
        /// </summary>
        public struct GroupingResult
        {
            public eResultType Type;
            public ClashesGrouping Grouping;
            public SClashesTestClashNaming ClashNaming;
        }

        /// <summary>
        /// Default clash name pattern with three items: the first element, a literal " vs "
        /// caption, then the second element.
        /// </summary>
        public static SClashesNameFormatItem[] DefaultClashNaming = new SClashesNameFormatItem[] { 
            new SClashesNameFormatItem{ Key = SClashesNameFormatItem.TypeEnum.ElementA, Text = "Element A" },
            new SClashesNameFormatItem{ Key = SClashesNameFormatItem.TypeEnum.Caption, Text = " vs "},
            new SClashesNameFormatItem{ Key = SClashesNameFormatItem.TypeEnum.ElementB, Text = "Element B" },
        };

        public enum eResultType
        {
            Done,
            Cancel,
            Back,
            SkipAll
        }
        [SerializeField]
        private GroupingPopupView view;

        public static GroupingPopup Instance
        {
            get
            {
                return Singleton<GroupingPopup>.Instance;
            }
        }

        /// <summary>
        /// Read through the settings singleton on every access, so each use gets whatever
        /// CurrentSettings holds at that moment.
        /// </summary>
        private settings.Paramerters settings => Singleton<SettingsService>.Instance.CurrentSettings;

        protected override PopupBaseView baseView => view;

        /// <summary>
        /// Records whether the groups list accepted the current drag start. Drag and FinishDrag
        /// forward to the list only when it did.
        /// </summary>
        private bool dragStartHandled = false;

        /// <summary>
        /// Single-use result callback. Every close path copies it to a local, nulls the field and
        /// then invokes the copy, so a second close reports nothing. If the callback reopens the
        /// popup, the new callback it stores is kept.
        /// </summary>
        private Action<GroupingResult> callback = null;

        private bool isEditMode = false;

        private IClashesTest clashTest;

        /// <summary>
        /// Only takes effect in wizard mode, where it decides whether the Back button is shown.
        /// </summary>
        private bool backButtonEnabled = false;

        /// <summary>
        /// Wires the list events and buttons once for the lifetime of the component. The dropdown
        /// options are built here, so they do not depend on what is later opened.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            view.GroupsComponent.OnGroupRemoved += GroupComponent_OnRemoveGroupRequestHandler;
            view.GroupsComponent.OnGroupsChanged += GroupComponent_GroupsChangedHandler;
            view.ButtonNext.onClick.AddListener(OnCloseWithOkHandler);
            view.ButtonBack.onClick.AddListener(ButtonBackClickHandler);
            view.ButtonSkipAll.onClick.AddListener(ButtonSkipAllClickHandler);
            InitAddGroupDropdown();

            // When the linear units change, every presenter name is rebuilt from its rule.
            settings.LinearUnitsChanged += (value) => Settings_CurrentLinesUnitsChangedHandler();
        }

        /// <summary>
        /// backButtonEnabled must be set before Open, because SetIsCreationWizardMode reads it.
        /// </summary>
        public void OpenByWizard(IClashesTest clashTest, ClashesGrouping grouping, SClashesTestClashNaming clashNaming, bool isEditMode, Action<GroupingResult> callback, bool backButtonEnabled)
        {
            this.backButtonEnabled = backButtonEnabled;
            Open(clashTest, grouping, clashNaming, isEditMode, callback, true);
        }

        /// <summary>
        /// Order matters here. clashTest is stored before the rules are spawned, because level and
        /// grid rules read it to compute their warnings. SetIsEditMode runs before
        /// SetIsCreationWizardMode, so the wizard button layout overrides the Cancel visibility
        /// chosen for edit mode. The grouping name format is rendered by the group name component
        /// and the clash naming by the clash name component.
        /// </summary>
        public void Open(IClashesTest clashTest, ClashesGrouping grouping, SClashesTestClashNaming clashNaming, bool isEditMode, Action<GroupingResult> callback, bool isWizardMode = false)
        {
            this.clashTest = clashTest;
            this.callback = callback;
            SetIsEditMode(isEditMode);

            FillWithGroupingData(grouping.Items);
            view.GroupNameComponent.Refresh(ConvertNameFormatItemsToString(grouping.NameFormat, false));
            view.ClashNameComponent.Refresh(ConvertNameFormatItemsToString(clashNaming.NameFormat, true));

            SetIsCreationWizardMode(isWizardMode);

            SetIsActive(true);
        }

        /// <summary>
        /// In wizard mode Next and SkipAll replace OK. Back shows only when enabled by the wizard.
        /// Outside wizard mode, Cancel shows only in edit mode.
        /// </summary>
        private void SetIsCreationWizardMode(bool value)
        {
            view.ButtonCancel.gameObject.SetActive(!value && isEditMode);
            view.ButtonOk.gameObject.SetActive(!value);
            view.ButtonBack.gameObject.SetActive(value && backButtonEnabled);
            view.ButtonNext.gameObject.SetActive(value);
            view.ButtonSkipAll.gameObject.SetActive(value);
        }

        /// <summary>
        /// Turns a name-format list into editable caption text by concatenating each item's
        /// caption, as produced by whichever name component matches forClashName. A null list
        /// yields an empty string. This is the reverse of the Get…NameFormat methods.
        /// </summary>
        private string ConvertNameFormatItemsToString(List<SClashesNameFormatItem> items, bool forClashName)
        {
            if (items == null) { return string.Empty; }
            StringBuilder sb = new StringBuilder();
            items.ForEach((item) =>
            {

                if (forClashName)
                {
                    sb.Append(view.ClashNameComponent.ConvertNameFormatItemToCaption(item));
                }
                else
                {
                    sb.Append(view.GroupNameComponent.ConvertNameFormatItemToCaption(item));
                }
            });
            return sb.ToString();
        }

        /// <summary>
        /// A null list spawns nothing. Otherwise one presenter is added per item, in list order.
        /// </summary>
        private void FillWithGroupingData(List<GroupingItem> items)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    SpawnGroupItemAsGroupingRule(item);
                }
            }

        }

        /// <summary>
        /// Maps each stored grouping type to its rule class. Both Proximity and ChainedProximity
        /// become a ProximityGroupingRule built from the matching cast. Property and Selection
        /// rules are built from their item; the other rules are created empty. A type not listed
        /// adds nothing. The optional openEditPopup flags keep their default of false, so loading
        /// never opens an edit popup.
        /// </summary>
        private void SpawnGroupItemAsGroupingRule(GroupingItem item)
        {
            switch (item.type)
            {
                case SClashesTestGrouping.TypeEnum.Area:
                    AddAreaGroupingRule(new AreaGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.ChainedProximity:
                    AddProximityGroupingRule(new ProximityGroupingRule(item as GroupingByChainedProximity));
                    break;
                case SClashesTestGrouping.TypeEnum.GridIntersection:
                    AddGridIntersectionGroupingRule(new GridIntersectionGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.LevelInOneGroup:
                    AddAllClashInOneGroupGroupingRule(new AllClashInOneGroupGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Levels:
                    AddLevelGroupingRule(new LevelsGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Property:
                    AddPropertyConditionGroup(new PropertyGroupingRule(item as GroupingByProperty));
                    break;
                case SClashesTestGrouping.TypeEnum.Proximity:
                    AddProximityGroupingRule(new ProximityGroupingRule(item as GroupingByProximity));
                    break;
                case SClashesTestGrouping.TypeEnum.Room:
                    AddRoomGroupingRule(new RoomsGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Selection:
                    AddSelectionABGroup(new SelectionABGroupingRule(item as GroupingBySelection));
                    break;
                case SClashesTestGrouping.TypeEnum.Zone:
                    AddZoneGroupingRule(new ZonesGroupingRule());
                    break;
                case SClashesTestGrouping.TypeEnum.Space:
                    AddSpaceGroupingRule(new SpaceGroupingRule());
                    break;
            }
        }

        /// <summary>
        /// On hide, the group name component is cleared, so the next Open starts from the grouping
        /// passed to it.
        /// </summary>
        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);
            view.GroupsComponent.SetIsActive(value);
            view.GroupNameComponent.SetIsActive(value);
            view.ClashNameComponent.SetIsActive(true);
            if (!value)
            {
                view.GroupNameComponent.Clear();
            }
        }

        /// <summary>
        /// OK returns the edited grouping only in edit mode. Otherwise the popup was read-only and
        /// reports Cancel with no data.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            if (isEditMode)
            {
                var cb = callback;
                callback = null;
                cb?.Invoke(GetResultWithType(eResultType.Done));
            }
            else
            {
                var cb = callback;
                callback = null;
                cb?.Invoke(new GroupingResult { Type = eResultType.Cancel });
            }

            SetIsActive(false);
        }

        /// <summary>
        /// Starts from one caption holding the whole clash name text. The text is then cut at each
        /// brick the clash name component reports, inserting that brick's own item in place of its
        /// "{name}" marker.
        /// </summary>
        private List<SClashesNameFormatItem> GetClashNameFormat()
        {
            List<SClashesNameFormatItem> result = new List<SClashesNameFormatItem>()
            {
                new SClashesNameFormatItem()
                {
                    Key = SClashesNameFormatItem.TypeEnum.Caption,
                    Text = view.ClashNameComponent.GetCaption(),
                },
            };

            foreach (var brickItem in view.ClashNameComponent.GetBricksNameFormat())
            {
                SplitWithBrick(result, brickItem.Text, brickItem);
            }

            return result;
        }

        /// <summary>
        /// Same approach for the group name. Only rules with HasBrick contribute a marker, named by
        /// GetBrickName and replaced by the rule's name-format item.
        /// </summary>
        private List<SClashesNameFormatItem> GetGroupNameFormat()
        {
            List<SClashesNameFormatItem> result = new List<SClashesNameFormatItem>()
            {
                new SClashesNameFormatItem()
                {
                    Key = SClashesNameFormatItem.TypeEnum.Caption,
                    Text = view.GroupNameComponent.GetCaption(),
                },
            };

            foreach (var item in view.GroupsComponent.Presenters)
            {
                if (item.Rule.HasBrick)
                {
                    SplitWithBrick(result, item.Rule.GetBrickName(), item.Rule.GetAsNameFormat());
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces every "{brickName}" inside Caption items with nameFormatItem and keeps the text
        /// around it as separate captions. Example: [Caption "Clash {A} at {L}"] with brick A
        /// becomes ["Clash ", A-item, " at {L}"]. The new pieces are inserted at i in reverse
        /// order, so they end up in original order. Empty pieces are dropped, so "{A}{A}" becomes
        /// two A-items with no captions. Scanning continues past the inserted items; those captions
        /// no longer contain the marker, so they stay unchanged.
        /// </summary>
        private void SplitWithBrick(List<SClashesNameFormatItem> items, string brickName, SClashesNameFormatItem nameFormatItem)
        {
            var separatorTxt = "{" + brickName + "}";
            for (int i = 0; i < items.Count; i++)
            {
                var nameFormat = items[i];
                if (nameFormat.Key == SClashesNameFormatItem.TypeEnum.Caption)
                {
                    // StringSplitOptions.None keeps empty pieces, so the piece count is always one
                    // more than the number of markers. That keeps the j > 0 test placing exactly
                    // one brick between neighbouring pieces.
                    var splittedArray = nameFormat.Text.Split(new string[] { separatorTxt }, StringSplitOptions.None);
                    if (splittedArray.Length > 1)
                    {
                        items.RemoveAt(i);
                        for (int j = splittedArray.Length - 1; j >= 0; j--)
                        {
                            if (!string.IsNullOrEmpty(splittedArray[j]))
                            {
                                items.Insert(i, new SClashesNameFormatItem() { Key = SClashesNameFormatItem.TypeEnum.Caption, Text = splittedArray[j] });
                            }

                            if (j > 0)
                            {
                                items.Insert(i, nameFormatItem);
                            }
                        }
                    }
                }
            }
        }

        protected override IGestureHandler GetGestureHandler()
        {
            return this;
        }

        /// <summary>
        /// Cancel always reports Cancel with no grouping data, whatever the mode.
        /// </summary>
        protected override void OnCloseWithCancelHandler()
        {
            var cb = callback;
            callback = null;
            cb?.Invoke(new GroupingResult { Type = eResultType.Cancel });
            SetIsActive(false);
        }

        /// <summary>
        /// Back hands back the current edits, like Done, so the wizard can keep them on the
        /// previous step.
        /// </summary>
        private void ButtonBackClickHandler()
        {
            var cb = callback;
            callback = null;
            cb?.Invoke(GetResultWithType(eResultType.Back));

            SetIsActive(false);
        }

        /// <summary>
        /// Builds the full result from the current presenters. Rules are converted in presenter
        /// order, so the stored order follows the list as the user arranged it. Both name formats
        /// are re-parsed from the current caption text.
        /// </summary>
        private GroupingResult GetResultWithType(eResultType type)
        {
            GroupingResult result = new GroupingResult()
            {
                Type = type
            };

            var items = new List<GroupingItem>();
            for (int i = 0; i < view.GroupsComponent.Presenters.Count; i++)
            {
                var item = view.GroupsComponent.Presenters[i];
                var grItem = item.Rule.ConvertToAPIGroupingItem();
                items.Add(grItem);
            }

            result.Grouping = new ClashesGrouping
            {
                Items = items,
                NameFormat = GetGroupNameFormat(),
            };
            result.ClashNaming = new SClashesTestClashNaming
            {
                NameFormat = GetClashNameFormat(),
            };

            return result;
        }

        private void ButtonSkipAllClickHandler()
        {
            var cb = callback;
            callback = null;
            cb?.Invoke(new GroupingResult { Type = eResultType.SkipAll });

            SetIsActive(false);
        }



        /// <summary>
        /// Options appear in the dropdown in the order added. Proximity and chained proximity share
        /// one handler, told apart by the isRegular flag.
        /// </summary>
        private void InitAddGroupDropdown()
        {
            List<AppProfiler.DropdownOptions> options = new List<AppProfiler.DropdownOptions>();
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_SelectionAB, null, null, AddSelectionABGroupHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Level, null, null, AddLevelGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_GridIntersection, null, null, AddGridIntersectionLevelGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Room, null, null, AddRoomGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Area, null, null, AddAreaLevelGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Zone, null, null, AddZoneLevelGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Space, null, null, AddSpaceGroupingRuleHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_Proximity, null, null, () => AddProximityGroupingRuleHandler(true)));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_ChainedProximity, null, null, () => AddProximityGroupingRuleHandler(false)));
            options.Add(new AppProfiler.DropdownOptions(UserText.AP_PropertyCondition, null, null, AddPropertyConditionGroupHandler));
            options.Add(new AppProfiler.DropdownOptions(UserText.ClashDetection_GroupingPopups_AllClashInOneGroup, null, null, AddAllClashInOneGroupLevelGroupingRuleHandler, 1));

            view.AddNewGroupDropdown.SetOptions(options);
        }


        /// <summary>
        /// The Selection A/B rule is created only after its popup returns without cancel, starting
        /// from ElementA.
        /// </summary>
        private void AddSelectionABGroupHandler()
        {
            PopupSelectionAB.Instance.Open(eSelectionABValue.ElementA, (result) =>
            {
                if (!result.IsCanceled)
                {
                    var group = new SelectionABGroupingRule(result.Value);
                    AddSelectionABGroup(group);
                }
            });
        }

        /// <summary>
        /// presenter is declared before the spawn call so the edit lambda can capture it. The
        /// lambda reads the assigned presenter when it is invoked after SpawnGroupPresenter has
        /// returned. After a confirmed edit, the name and the group-name bricks are refreshed only
        /// when the name differs.
        /// </summary>
        public void AddSelectionABGroup(SelectionABGroupingRule group)
        {
            GroupsGroupingRulePresenter presenter = null;
            presenter = view.GroupsComponent.SpawnGroupPresenter(group, () =>
            {
                var oldName = group.GetBrickName();
                PopupSelectionAB.Instance.Open(group.Value, (result) =>
                {
                    if (!result.IsCanceled)
                    {
                        group.SetValue(result.Value);
                        var newName = group.GetGroupingName();
                        if (newName != oldName)
                        {
                            presenter.SetName(newName);
                            RefreshGroupNameComponentBricks();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// A new level rule opens its settings popup at once when the current level setup is
        /// reported broken.
        /// </summary>
        private void AddLevelGroupingRuleHandler()
        {
            (bool isBroken, string warning, var useProjectLevelSelection) = GetLevelWarning();
            var group = new LevelsGroupingRule();
            AddLevelGroupingRule(group, isBroken);
        }

        /// <summary>
        /// Editing a level rule changes the clash test's level settings rather than the rule
        /// itself. After Apply, the warning is recomputed from the updated settings.
        /// </summary>
        private void AddLevelGroupingRule(LevelsGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            Action editRule = () =>
            {
                OpenLevelPopup((isCustom, tagging, descriptor) =>
                {
                    RefreshLevelWarning(presenter);
                });
            };
            presenter = view.GroupsComponent.SpawnGroupPresenter(rule, editRule);
            RefreshLevelWarning(presenter);
            if(openEditPopup) { editRule(); }
        }

        private void RefreshLevelWarning(GroupsGroupingRulePresenter presenter)
        {
            (bool isBroken, string warning, var useProjectLevelSelection) = GetLevelWarning();
            presenter.SetIsBroken(isBroken, warning);
        }

        /// <summary>
        /// Combines the clash test's customised level link with the project-wide level selection.
        /// Either may be null when clashTest or the visual tab model is absent; CDStateHelper
        /// decides the broken flag and warning text.
        /// </summary>
        private (bool isBroken, string warning, bool useProjectLevelSelection) GetLevelWarning()
        {
            var clashLevels = this.clashTest?.Revision?.Customization?.LevelModel.LinkIdNamed;
            var useProjectLevelSelection = VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            return CDStateHelper.GetCantUseLevelsWarning(clashLevels, useProjectLevelSelection);
        }

        /// <summary>
        /// Seeds the popup from the clash test's own level customisation only when it exists and
        /// has a link. Otherwise Default tagging and an empty descriptor are shown. The applied
        /// values are written to the clash test before the caller's handler runs, so the caller's
        /// warning refresh sees them.
        /// </summary>
        private void OpenLevelPopup(Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyHandler)
        {
            string clashName = this.clashTest?.Name ?? string.Empty;
            ClashesTestLevelModel? clashLevels = this.clashTest?.Revision?.Customization?.LevelModel;
            var useProjectLevelSelection = VisualTabModelImpl.Instance?.Level;

            var useClashLevel = clashLevels != null && clashLevels.Value.LinkIdNamed != null;
            WayOfLevelTaggingEnum wayOfTagging = useClashLevel
                ? (clashLevels.Value.IsUseLevelAboveClash ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : WayOfLevelTaggingEnum.UseTheLevelOfTheArtifact)
                : WayOfLevelTaggingEnum.Default;
            var descriptor = useClashLevel
                ? clashLevels.Value.LinkIdNamed.Value
                : EntityIdNamed.Empty;

            Action<bool, WayOfLevelTaggingEnum, EntityIdNamed> applyClashTestLevelsHandler = (_custom, _tagging, _descriptor) => {
                // Only the UseTheLevelAboveTheArtifact tagging maps to true for the "level above"
                // setting; every other choice maps to false.
                ClashTestsManager.Instance.SetClashTestLevels(clashTest, _custom, _tagging == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact, _descriptor);
                applyHandler?.Invoke(_custom, _tagging, _descriptor);
            };

            LevelsForClashPopup.Instance.Show(clashName, useClashLevel, wayOfTagging, descriptor, applyClashTestLevelsHandler);
        }

        private void AddRoomGroupingRuleHandler()
        {
            var rule = new RoomsGroupingRule();
            AddRoomGroupingRule(rule);
        }

        /// <summary>
        /// Room rules have no edit action, so the presenter is spawned with a null edit callback.
        /// </summary>
        private void AddRoomGroupingRule(RoomsGroupingRule rule)
        {
               view.GroupsComponent.SpawnGroupPresenter(rule, null);
        }

        /// <summary>
        /// The zone popup opens automatically only when there is a zone warning and the project's
        /// zone list option is enabled.
        /// </summary>
        private void AddZoneLevelGroupingRuleHandler()
        {
            var warning = !String.IsNullOrEmpty(GetEvvirelZoneWarningMessage());
            bool showP = warning && LoadedProject.Instance.IsEnable(OP.ZONE_LIST, true);
            var rule = new ZonesGroupingRule();
            AddZoneGroupingRule(rule, showP);
        }

        /// <summary>
        /// The edit action is attached only when the zone list option is enabled; otherwise the
        /// presenter gets no edit callback. The warning is refreshed after the zone popup returns
        /// without cancel.
        /// </summary>
        private void AddZoneGroupingRule(ZonesGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            var isAllowZonesPopup = LoadedProject.Instance.IsEnable(OP.ZONE_LIST, true);
            Action editRule = () =>
            {
                ProjectHelper.ShowProjectEvvirelZonePopup((result) =>
                {
                    if (!result.IsCanceled)
                    {
                        RefreshEvvirelZoneIsWarning(presenter);
                    }
                });
            };
            if (isAllowZonesPopup)
            {
                presenter = view.GroupsComponent.SpawnGroupPresenter(rule, editRule);
            }
            else
            {
                presenter = view.GroupsComponent.SpawnGroupPresenter(rule, null);
            }

            RefreshEvvirelZoneIsWarning(presenter);
            if(openEditPopup) { editRule(); }
        }

        /// <summary>
        /// A non-empty message marks the presenter broken and shows that message; an empty or null
        /// one clears it.
        /// </summary>
        private void RefreshEvvirelZoneIsWarning(GroupsGroupingRulePresenter presenter)
        {
            var warning = GetEvvirelZoneWarningMessage();
            presenter.SetIsBroken(!String.IsNullOrEmpty(warning), warning);
        }

        /// <summary>
        /// Uses only the message part (Item2) of the helper's result, based on the project zone
        /// search set.
        /// </summary>
        private string GetEvvirelZoneWarningMessage()
        {
            var zoneSetRef = VisualTabModelImpl.Instance.Zones.SearchSetRef;
            var result = CDStateHelper.GetCantUseZonesWarning(zoneSetRef, true);
            return result.Item2;
        }

        private void AddAreaLevelGroupingRuleHandler()
        {
            var rule = new AreaGroupingRule();
            AddAreaGroupingRule(rule);
        }

        private void AddAreaGroupingRule(AreaGroupingRule rule)
        {
            view.GroupsComponent.SpawnGroupPresenter(rule, null);
        }

        /// <summary>
        /// As with levels, a new grid rule opens its popup immediately when the grid setup is
        /// reported broken.
        /// </summary>
        private void AddGridIntersectionLevelGroupingRuleHandler()
        {
            (bool isBroken, string warning, var useProjectLevelSelection) = GetGridsWarning();
            var rule = new GridIntersectionGroupingRule();
            AddGridIntersectionGroupingRule(rule, isBroken);
        }

        /// <summary>
        /// Editing a grid rule writes grid settings to the clash test, then recomputes the warning
        /// from those settings.
        /// </summary>
        private void AddGridIntersectionGroupingRule(GridIntersectionGroupingRule rule, bool openEditPopup = false)
        {
            GroupsGroupingRulePresenter presenter = null;
            Action editRule = () =>
            {
                OpenGridPopup((isCustom, tagging, gap, descriptors) =>
                {
                    RefreshGridIsWarning(presenter);
                });
            };
            presenter = view.GroupsComponent.SpawnGroupPresenter(rule, editRule);
            RefreshGridIsWarning(presenter);
            if(openEditPopup) { editRule(); }
        }

        private void RefreshGridIsWarning(GroupsGroupingRulePresenter presenter)
        {
            (bool isBroken, string warning, var useProjectLevelSelection) = GetGridsWarning();
            presenter.SetIsBroken(isBroken, warning);
        }

        private (bool isBroken, string warning, bool useProjectLevelSelection) GetGridsWarning()
        {
            // The clash test's grid links and the project grid links are passed to CDStateHelper,
            // which returns the broken flag and warning.
            var clashGrids = this.clashTest?.Revision?.Customization?.GridModels.LinkIdNameds;
            var useProjectGrids = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;

            return CDStateHelper.GetCantUseGridsWarning(clashGrids, useProjectGrids, false);
        }

        /// <summary>
        /// The clash test's grid settings are used only when the list exists and holds at least one
        /// entry. With an empty list the popup opens with Default tagging, null descriptors and a
        /// gap of 0.
        /// </summary>
        private void OpenGridPopup(Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyHandler)
        {
            ClashesTestGridModels? clashGrids = this.clashTest?.Revision?.Customization?.GridModels;
            var useProjectLevelSelection = VisualTabModelImpl.Instance?.Grids;

            var useClashGrids = clashGrids?.LinkIdNameds != null && clashGrids?.LinkIdNameds.Count > 0;
            WayOfGridTaggingEnum wayOfTagging = useClashGrids
                ? (clashGrids.Value.IsStoreGridIntersectionsInProximity ? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity : WayOfGridTaggingEnum.StoreTheClosestGridIntersection)
                : WayOfGridTaggingEnum.Default;
            var descriptors = useClashGrids
                ? clashGrids.Value.LinkIdNameds
                : null;
            float gap = useClashGrids
                ? clashGrids.Value.ProximityOfGridIntersections
                : 0;

            Action<bool, WayOfGridTaggingEnum, float, List<EntityIdNamed>> applyClashTestLevelsHandler = (_isCustom, _tagging, _gap, _descriptors) => {
                // Only StoreGridIntersectionsInProximity maps to true for the proximity flag. The
                // gap and descriptors are passed through unchanged.
                ClashTestsManager.Instance.SetClashTestGrids(clashTest, _isCustom, _tagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity, _gap, _descriptors);
                applyHandler?.Invoke(_isCustom, _tagging, _gap, _descriptors);
            };

            GridsForClashPopup.Instance.Show(clashTest.Name, useClashGrids, wayOfTagging, gap, descriptors, applyClashTestLevelsHandler);
        }

        private void AddSpaceGroupingRuleHandler()
        {
            var rule = new SpaceGroupingRule();
            AddSpaceGroupingRule(rule);
        }

        private void AddSpaceGroupingRule(SpaceGroupingRule rule)
        {
            view.GroupsComponent.SpawnGroupPresenter(rule, null);
        }

        /// <summary>
        /// A property rule is created only when the popup returns without cancel, from the chosen
        /// attribute and selection value.
        /// </summary>
        private void AddPropertyConditionGroupHandler()
        {
            PopupProperty.Instance.Open((result) =>
            {
                if (!result.IsCanceled)
                {
                    var rule = new PropertyGroupingRule(result.Attrib, result.SelectionValue);
                    AddPropertyConditionGroup(rule);
                }

            });
        }

        /// <summary>
        /// A confirmed edit copies the attribute and selection value into the rule, then renames
        /// the presenter and refreshes the group-name bricks.
        /// </summary>
        private void AddPropertyConditionGroup(PropertyGroupingRule rule)
        {
            GroupsGroupingRulePresenter presenter = null;
            presenter = view.GroupsComponent.SpawnGroupPresenter(rule, () =>
            {
                rule.GetBrickName();
                PopupProperty.Instance.Open(rule, (result) =>
                {
                    if (!result.IsCanceled)
                    {
                        rule.SetAttrib(result.Attrib);
                        rule.SetSelectionABValue(result.SelectionValue);
                        presenter.SetName(rule.GetGroupingName());
                        RefreshGroupNameComponentBricks();
                    }
                });
            });
        }

        /// <summary>
        /// isRegular picks which kind of proximity popup opens, but the new rule takes its kind,
        /// distance and maximum length from the popup's result.
        /// </summary>
        private void AddProximityGroupingRuleHandler(bool isRegular)
        {
            ProximityPopup.Instance.Open(isRegular, (result) =>
            {
                if (!result.IsCanceled)
                {
                    var rule = new ProximityGroupingRule();
                    rule.SetIsRegular(result.IsRegular);
                    rule.SetDistance(result.Distance);
                    rule.SetMaxLength(result.MaxLength);
                    AddProximityGroupingRule(rule);
                }
            });
        }

        /// <summary>
        /// The edit popup follows the rule's current kind. A regular rule is reopened with its
        /// distance only; a chained rule with distance and maximum length. In both cases every
        /// result field is copied back and the name refreshed.
        /// </summary>
        private void AddProximityGroupingRule(ProximityGroupingRule rule)
        {
            GroupsGroupingRulePresenter presenter = null;
            presenter = view.GroupsComponent.SpawnGroupPresenter(rule, () =>
            {
                if (rule.IsRegular)
                {
                    ProximityPopup.Instance.OpenAsRegular(rule.Distance, (result) =>
                    {
                        if (!result.IsCanceled)
                        {
                            rule.SetIsRegular(result.IsRegular);
                            rule.SetDistance(result.Distance);
                            rule.SetMaxLength(result.MaxLength);
                            presenter.SetName(rule.GetGroupingName());
                        }
                    });
                }
                else
                {
                    ProximityPopup.Instance.OpenAsChaining(rule.Distance, rule.MaxLength, (result) =>
                    {
                        if (!result.IsCanceled)
                        {
                            rule.SetIsRegular(result.IsRegular);
                            rule.SetDistance(result.Distance);
                            rule.SetMaxLength(result.MaxLength);
                            presenter.SetName(rule.GetGroupingName());
                        }
                    });
                }
                presenter.SetName(rule.GetGroupingName());
            });
        }

        private void AddAllClashInOneGroupLevelGroupingRuleHandler()
        {
            var rule = new AllClashInOneGroupGroupingRule();
            AddAllClashInOneGroupGroupingRule(rule);
        }

        private void AddAllClashInOneGroupGroupingRule(AllClashInOneGroupGroupingRule rule)
        {
            view.GroupsComponent.SpawnGroupPresenter(rule, null);
        }

        /// <summary>
        /// Rebuilds every presenter name from its rule.
        /// </summary>
        private void Settings_CurrentLinesUnitsChangedHandler()
        {
            foreach (var presenter in view.GroupsComponent.Presenters)
            {
                presenter.SetName(presenter.Rule.GetGroupingName());
            }
        }

        /// <summary>
        /// Tells the group name component which rule was removed from the list.
        /// </summary>
        private void GroupComponent_OnRemoveGroupRequestHandler(GroupsGroupingRulePresenter rule)
        {
            view.GroupNameComponent.OnRuleRemovedHandler(rule.Rule);
        }

        /// <summary>
        /// Any change to the list rebuilds the group-name bricks from the full current rule set.
        /// </summary>
        private void GroupComponent_GroupsChangedHandler()
        {
            RefreshGroupNameComponentBricks();
        }

        private void RefreshGroupNameComponentBricks()
        {
            view.GroupNameComponent.RefreshRules(view.GroupsComponent.GetAllRules());
        }

        /// <summary>
        /// Pushes the mode to each sub-component. The Cancel visibility set here can be overridden
        /// by SetIsCreationWizardMode when Open runs.
        /// </summary>
        private void SetIsEditMode(bool value)
        {
            isEditMode = value;
            view.ClashNameComponent.SetIsEditMode(isEditMode);
            view.GroupNameComponent.SetIsEditMode(isEditMode);
            view.GroupsComponent.SetIsEditMode(isEditMode);
            view.ButtonCancel.gameObject.SetActive(value);
        }

        /// <summary>
        /// Adds Return for Next and Escape for Back to the base triggers.
        /// </summary>
        protected override IEnumerable<TriggerData> GetTriggers()
        {
            var result = new List<TriggerData>(base.GetTriggers());
            result.Add(TriggerData.Generate(view.ButtonNext, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            result.Add(TriggerData.Generate(view.ButtonBack, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            return result;
        }

        /// <summary>
        /// BlockMouseDown always returns false. The other simple gestures return IsActive, so their
        /// answer follows whether the popup is shown.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse) { return false; }
        public bool Click(Vector2 mouse) { return IsActive; }
        public bool DoubleClick(Vector2 mouse) { return IsActive; }
        public bool Press(Vector2 mouse) { return IsActive; }

        /// <summary>
        /// While shown, the drag cursor is set when the groups list reports a draggable item under
        /// the mouse; otherwise the cursor is reset.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            if (IsActive)
            {
                if (view.GroupsComponent.HoverHandler(mouse))
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.eDRAG);
                }
                else
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
                }
            }
            return IsActive;
        }

        /// <summary>
        /// When the popup is hidden, the flag is left unchanged, and FinishDrag clears it.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (IsActive)
            {
                dragStartHandled = view.GroupsComponent.DragStartHandler(mouseFrom);
            }
            return IsActive;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (dragStartHandled)
            {
                view.GroupsComponent.DragHandler(mouseFrom);
            }
        }

        /// <summary>
        /// Resets the flag after every drag, so the next drag starts unhandled until DragStart says
        /// otherwise.
        /// </summary>
        public void FinishDrag()
        {
            if (dragStartHandled)
            {
                view.GroupsComponent.DragFinishHandler();
            }
            dragStartHandled = false;
        }
        public bool Wheel(Vector2 center, float value) { return IsActive; }

        public bool ZoomGesture(Vector2 center, float value) { return IsActive; }
    }
}
