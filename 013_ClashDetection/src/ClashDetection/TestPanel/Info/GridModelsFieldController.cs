/*
 * Shows and edits the grid models used by one clash test. The caption names the grids from either
 * the test's custom setting or the project's visual tab setting, joined with commas. The edit
 * popup is seeded with the custom values or with defaults, and a successful apply writes them
 * through ClashTestsManager and marks the view dirty. The edit view counts as visible when either
 * the main grids popup or the grids customization popup is visible. Project visual tab changes
 * mark the view dirty only for tests that use the project setting.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using System.Text;
using ralveto;
using static ralveto.Project.Props5;

namespace ClashDetection.TestPanel.Info
{
    public class GridModelsFieldController : BaseSingleEditFieldController<GridModelsEditableInfo.RefreshData, GridModelsEditableInfo>
    {
        /// <summary>
        /// Created on the first non-empty refresh and cleared on each later one, so one builder is
        /// reused across refreshes.
        /// </summary>
        private StringBuilder sb;

        private AnyTrueProps isAnyEditorVisibleProp;

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isAnyEditorVisibleProp;

        private PopupVisibilityObserver<GridsForClashPopup> isMainEditorVisibleProp = new PopupVisibilityObserver<GridsForClashPopup>();
        private PopupVisibilityObserver<GridsCustomizationPopup> isSecondaryEditorVisibleProp = new PopupVisibilityObserver<GridsCustomizationPopup>();

        public GridModelsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, true)
        {
            // Built in the constructor because a field initializer cannot reference other instance
            // fields.
            isAnyEditorVisibleProp = new AnyTrueProps(isMainEditorVisibleProp, isSecondaryEditorVisibleProp);
        }

        protected override GridModelsEditableInfo GetView(ClashTestSettingsPanel view) => view.gridModelsInfo;

        protected override GridModelsEditableInfo.RefreshData GetViewData()
        {
            string typeCaption;
            string valueCaption;
            List<EntityIdNamed> linkIdNameds;
            // Custom tests read their own grid list. All other tests show the project-wide list.
            if (ClashTestHelper.IsCustomGridModels(clashTest))
            {
                typeCaption = aux.UserText.ClashTestInfo_GridsLevels_CustomSetting;
                var customGridModels = clashTest.Data.Revision.Customization.GridModels;
                linkIdNameds = customGridModels.LinkIdNameds;
            }
            else
            {
                typeCaption = aux.UserText.ClashTestInfo_GridsLevels_ProjectSetting;
                // A missing visual tab model yields a null list and therefore the "-" caption.
                linkIdNameds = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
            }

            // The caption falls back to "-" when there are no grids or when SceneProps is
            // unavailable. For example, grids named A and B give "A, B".
            if (linkIdNameds != null && linkIdNameds.Count > 0 && SceneProps.Instance != null)
            {
                if (sb == null)
                {
                    sb = new StringBuilder();
                }
                else
                {
                    sb.Clear();
                }
                bool isFirst = true;
                foreach (var gridData in linkIdNameds)
                {
                    // The separator is appended before every name except the first.
                    if (!isFirst)
                    {
                        sb.Append(", ");
                    }
                    var name = SceneProps.Instance.GetEvvirelName(gridData.EntityId);
                    sb.Append(name);
                    isFirst = false;
                }
                valueCaption = sb.ToString();
            }
            else
            {
                valueCaption = "-";
            }

            return new GridModelsEditableInfo.RefreshData
            {
                typeCaption = typeCaption,
                valueCaption = valueCaption,
                baseData = GetBaseData()
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // For tests that use the project setting, the popup opens with Default tagging, a gap
            // of 0 and no grid list.
            clashes.WayOfGridTaggingEnum wayOfTagging = clashes.WayOfGridTaggingEnum.Default;
            float multiTaggingGap = 0f;
            List<EntityIdNamed> linkIdNameds = null;
            bool isCustomGridModels = ClashTestHelper.IsCustomGridModels(clashTest);
            if (isCustomGridModels)
            {
                var gridModelSetting = clashTest.Data.Revision.Customization.GridModels;
                // The stored bool maps to the tagging enum here and is mapped back to a bool when
                // applied.
                wayOfTagging = gridModelSetting.IsStoreGridIntersectionsInProximity ? clashes.WayOfGridTaggingEnum.StoreGridIntersectionsInProximity : clashes.WayOfGridTaggingEnum.Default;
                linkIdNameds = gridModelSetting.LinkIdNameds;
                multiTaggingGap = gridModelSetting.ProximityOfGridIntersections;
            }
            GridsForClashPopup.Instance.Show(clashTest.Name, isCustomGridModels, wayOfTagging, multiTaggingGap, linkIdNameds, EditPopup_OnUserClickApply);
        }

        private void EditPopup_OnUserClickApply(bool isCustom, clashes.WayOfGridTaggingEnum wayOfTagging, float multiTaggingGap, List<EntityIdNamed> linkIdNameds)
        {
            // Only StoreGridIntersectionsInProximity is stored as true. Every other tagging mode
            // is stored as false.
            var result = ClashTestsManager.Instance.SetClashTestGrids(clashTest.Data, isCustom, wayOfTagging == clashes.WayOfGridTaggingEnum.StoreGridIntersectionsInProximity, multiTaggingGap, linkIdNameds);
            // A failed write leaves the view as it was.
            if (result.IsOk)
                isViewDirty = true;
        }

        protected override string GetWarningCaption()
        {
            var linkIdnames = this.clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds;
            var levelRef = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
            // Compares the test's grid list with the project's list. Item2 of the returned tuple
            // is the caption.
            string warningCaption = aux.CDStateHelper.GetGridsBrokenWarning(linkIdnames, levelRef, true).Item2;
            return warningCaption;
        }

        protected override void Subscribe()
        {
            base.Subscribe();
            // Paired with the removal in Unsubscribe so the handler is not left attached.
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged -= VisualTabModel_OnChanged;
        }

        private void VisualTabModel_OnChanged()
        {
            // Tests with custom grids do not display the project list, so project changes do not
            // affect them.
            if (!ClashTestHelper.IsCustomGridModels(clashTest))
            {
                isViewDirty = true;
            }
        }
    }
}
