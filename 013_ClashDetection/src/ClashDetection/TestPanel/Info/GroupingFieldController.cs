/*
 * Summarizes and edits the grouping of one clash test. GetViewData turns each grouping item into a
 * localized caption chosen by its type and joins the captions into one string, falling back to
 * None when there are no items or no recognized ones. Opening the edit view passes the grouping
 * and clash naming to GroupingPopup. A Done result writes both back through ClashTestsManager. The
 * warning caption collects level, grid and zone problems from grouping items of those types and
 * compares each with the project's visual tab settings.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;

namespace ClashDetection.TestPanel.Info
{
    public class GroupingFieldController : BaseSingleEditFieldController<GroupingEditableInfo.RefreshData, GroupingEditableInfo>
    {
        /// <summary>
        /// Reports whether the grouping popup is visible, which the base uses as the edit view
        /// visibility.
        /// </summary>
        private PopupVisibilityObserver<GroupingPopup> isEditViewVisibleProp = new PopupVisibilityObserver<GroupingPopup>();
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        public GroupingFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, false)
        {
        }

        protected override GroupingEditableInfo GetView(ClashTestSettingsPanel view) => view.groupingInfo;

        protected override GroupingEditableInfo.RefreshData GetViewData()
        {
            string caption;
            var groupingInfo = clashTest.Data?.Revision?.Customization?.Grouping;
            // A missing grouping, a null item list and an empty item list all show None.
            if (groupingInfo == null || groupingInfo.Value.Items == null || groupingInfo.Value.Items.Count == 0)
            {
                caption = aux.UserText.None;
            }
            else
            {
                List<string> captions = new List<string>();
                foreach (var groupingItem in groupingInfo.Value.Items)
                {
                    string oneCaption;
                    switch (groupingItem.type)
                    {
                        // The selection type caption stays empty when the item is not a
                        // GroupingBySelection.
                        case SClashesTestGrouping.TypeEnum.SELECTION:
                            string selectionType = string.Empty;
                            if (groupingItem is GroupingBySelection gbs)
                            {
                                // The stored int is cast to the selection enum before it is turned
                                // into a caption.
                                selectionType = ClashTestHelper.GetCaption((SGroupingBySelection.SelectionEnum)gbs.Selection.Select);
                            }
                            oneCaption = string.Format(aux.UserText.ClashTestInfo_Grouping_BySelectionFormat, selectionType);
                            break;
                        case SClashesTestGrouping.TypeEnum.LEVEL:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_ByLevel;
                            break;
                        case SClashesTestGrouping.TypeEnum.GRID:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_ByGrid;
                            break;
                        case SClashesTestGrouping.TypeEnum.ROOM:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_ByRoom;
                            break;
                        case SClashesTestGrouping.TypeEnum.ZONE:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_ByZone;
                            break;
                        case SClashesTestGrouping.TypeEnum.AREA:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_ByArea;
                            break;
                        case SClashesTestGrouping.TypeEnum.SPACE:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_BySpace;
                            break;
                        case SClashesTestGrouping.TypeEnum.PROXIMITY:
                            // Cast directly rather than with an is check, so a PROXIMITY item must
                            // be a GroupingByProximity. The 0 distance applies only when the cast
                            // yields null.
                            var bg = (GroupingByProximity)groupingItem;
                            var distance = bg?.Proximity.Distance ?? 0f;
                            var distanceStr = UnitsConverter.FormatLengthToString(distance, true);
                            oneCaption = string.Format(aux.UserText.ClashTestInfo_Grouping_ByProximityFormat, distanceStr);
                            break;
                        case SClashesTestGrouping.TypeEnum.CHAINED_PROXIMITY:
                            // The chained format takes two formatted lengths in order: the
                            // proximity distance, then the maximum chain length. Either one falls
                            // back to 0 when the data is missing.
                            var cpData = ((GroupingByChainedProximity)groupingItem)?.ChainedProximity;
                            var proximity = cpData?.Distance ?? 0f;
                            var proximityStr = UnitsConverter.FormatLengthToString(proximity, true);
                            var maxChainLength = cpData?.MaxChainLength ?? 0f;
                            var maxChainLengthStr = UnitsConverter.FormatLengthToString(maxChainLength, true);
                            oneCaption = string.Format(aux.UserText.ClashTestInfo_Grouping_ByChainedProximityFormat, proximityStr, maxChainLengthStr);
                            break;
                        case SClashesTestGrouping.TypeEnum.PROPERTY:
                            var propertyCategory = string.Empty;
                            var propertyName = string.Empty;
                            var propertySelectionType = string.Empty;
                            // The format receives, in order, the category display name, the
                            // property display name and the selection type. All three stay empty
                            // when the item is not a GroupingByProximity-style property item of
                            // type GroupingByProperty.
                            if (groupingItem is GroupingByProperty bgp)
                            {
                                propertySelectionType = ClashTestHelper.GetCaption((SGroupingByProperty.SelectionEnum)bgp.Property.Select);
                                var attrib = bgp.Property.Condition.GetAttrib();
                                propertyCategory = attrib.category_display_name;
                                propertyName = attrib.display_name;
                            }
                            oneCaption = string.Format(aux.UserText.ClashTestInfo_Grouping_ByPropertyConditionFormat, propertyCategory, propertyName, propertySelectionType);
                            break;
                        // NONE means everything is grouped together, so it yields its own caption
                        // rather than the None text.
                        case SClashesTestGrouping.TypeEnum.NONE:
                            oneCaption = aux.UserText.ClashTestInfo_Grouping_GroupAllTogether;
                            break;
                        default:
                            // Unrecognized types produce null and are skipped below.
                            oneCaption = null;
                            break;
                    }
                    if (oneCaption != null) 
                        captions.Add(oneCaption);
                }
                // If every item had an unrecognized type, the caption falls back to None.
                if (captions.Count > 0)
                    caption = aux.ListUtil.FormString(captions);
                else
                    caption = aux.UserText.None;
            }
            return new GroupingEditableInfo.RefreshData { groupingCaption = caption, baseData = GetBaseData() };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // Without customization, no popup opens.
            var customization = clashTest?.Data?.Revision?.Customization;
            if (customization is null)
                return;

            GroupingPopup.Instance.Open(clashTest?.Data, customization.Grouping, customization.ClashNaming, hasAccess, GroupingPopup_OnUserSelectionDone);
        }

        private void GroupingPopup_OnUserSelectionDone(GroupingPopup.GroupingResult result)
        {
            // Only a Done result writes. The grouping is set first, then the clash naming with a
            // final argument of true.
            if (result.Type == GroupingPopup.eResultType.Done)
            {
                ClashTestsManager.Instance.SetClashTestGrouping(clashTest.Data, result.Grouping);
                ClashTestsManager.Instance.SetClashTestClashNaming(clashTest.Data, result.ClashNaming, true);
            }
        }

        /// <summary>
        /// Only LEVEL, GRID and ZONE items can produce warnings. Non-empty warnings are joined into
        /// one string, and the result is null when there are no items or no warnings.
        /// </summary>
        protected override string GetWarningCaption()
        {
            string warningCaption = null;
            var groupingInfo = clashTest.Data?.Revision?.Customization?.Grouping;
            if (groupingInfo != null)
            {
                if (groupingInfo.Value.Items != null)
                {
                    if (groupingInfo.Value.Items.Count > 0)
                    {
                        List<string> warningCaptions = new List<string>();
                        foreach (var groupingItem in groupingInfo.Value.Items)
                        {
                            string oneWarningCaption;
                            switch (groupingItem.type)
                            {
                                case SClashesTestGrouping.TypeEnum.LEVEL:
                                    // Compares the level stored on the test with the project's
                                    // current level.
                                    var levelRef = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
                                    var levelCur = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;
                                    oneWarningCaption = aux.CDStateHelper.GetCantUseLevelsWarning(levelRef, levelCur).Item2;
                                    break;

                                case SClashesTestGrouping.TypeEnum.GRID:
                                    // Compares the test's grid list with the project's grid list.
                                    var linkIdnames = this.clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds;
                                    var levelRef2 = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
                                    oneWarningCaption = aux.CDStateHelper.GetCantUseGridsWarning(linkIdnames, levelRef2).Item2;
                                    break;

                                case SClashesTestGrouping.TypeEnum.ZONE:
                                    // Zone warnings depend only on the project's zone search set,
                                    // not on the test.
                                    var levelRef3 = project.settings.VisualTabModelImpl.Instance?.Zones.SearchSetRef;
                                    oneWarningCaption = aux.CDStateHelper.GetCantUseZonesWarning(levelRef3).Item2;
                                    break;

                                default:
                                    oneWarningCaption = null;
                                    break;
                            }
                            // Null and empty warnings are both dropped before joining.
                            if (!string.IsNullOrEmpty(oneWarningCaption))
                                warningCaptions.Add(oneWarningCaption);
                        }
                        if (warningCaptions.Count > 0)
                            warningCaption = aux.ListUtil.FormStringGeneric(warningCaptions);
                        else
                            warningCaption = null;
                    }
                }
            }
            return warningCaption;
        }
    }
}
