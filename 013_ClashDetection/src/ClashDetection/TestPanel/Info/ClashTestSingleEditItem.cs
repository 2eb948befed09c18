/*
 * Builds the settings panel content for a single clash test. The constructor registers the field
 * controllers in display order and keeps the expandable ones in a map keyed by a flag. On
 * ReleaseView their expanded state is saved into a static bit mask, and on SetView it is restored
 * for the next test shown. Each field gets one of several access checks bound to this test, and
 * fields that consume input are chained into a hotkey queue.
 */
using System.Collections.Generic;
using input2;
using input2.tools;

namespace ClashDetection.TestPanel.Info
{
    public class ClashTestSingleEditItem : IEditItem, IToggleConsumer
    {
        /// <summary>
        /// Each field has its own bit, so the whole expanded set fits in one value; for example,
        /// Title plus Labels is 1 | 1024 = 1025.
        /// </summary>
        [System.Flags]
        public enum ExpandableFieldFlags
        {
            NONE = 0,
            Title = 1 << 0,
            Selection = 1 << 1,
            ViewSettings = 1 << 2,
            Type = 1 << 3,
            LevelModel = 1 << 4,
            GridModels = 1 << 5,
            MetaData = 1 << 6,
            Grouping = 1 << 7,
            IssueAutomation = 1 << 8,
            AccessRights = 1 << 9,
            Labels = 1 << 10,
            IgnoreClashes = 1 << 11,
        }
        
        /// <summary>
        /// Static, so all single-test items share it: the set expanded when one test's view is
        /// released is applied to the next test opened.
        /// </summary>
        private static ExpandableFieldFlags expandedFieldsCache = 0;

        private List<IFieldController> fields;
        /// <summary>
        /// Dictionary.Add throws on a repeated key, so each flag can be registered only once.
        /// </summary>
        private Dictionary<ExpandableFieldFlags, IExpandableFieldController> expandableFields;

        private ClashTestDataWrapper clashTest;

        private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Single info");

        public ClashTestSingleEditItem(ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            fields = new List<IFieldController>();
            expandableFields = new Dictionary<ExpandableFieldFlags, IExpandableFieldController>();
            AddField(new SelectedTestsFieldController(1));

            // The warning field uses the plain edit-rights check, not admin rights.
            AddField(new WarningFieldController(clashTest, CheckTestHasEditAccess));

            // Title, access rights and labels need admin access only. The other expandable fields
            // also need the test to be local or locked by the current user on this device.
            AddExpandableField(ExpandableFieldFlags.Title, new TitleFieldController(clashTest, CheckTestHasAdminAccess));
            AddExpandableField(ExpandableFieldFlags.Selection, new SelectionFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));

            AddExpandableField(ExpandableFieldFlags.ViewSettings, new ClashIssueViewSettingsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.Type, new TypeFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));

            AddExpandableField(ExpandableFieldFlags.LevelModel, new LevelModelsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.GridModels, new GridModelsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.IgnoreClashes, new IgnoreClashesFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));

            AddExpandableField(ExpandableFieldFlags.MetaData, new MetaDataFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.Grouping, new GroupingFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));

            AddExpandableField(ExpandableFieldFlags.IssueAutomation, new IssueAutomationFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));

            AddExpandableField(ExpandableFieldFlags.AccessRights, new AccessRightsFieldController(clashTest, CheckTestHasAdminAccess));
            AddExpandableField(ExpandableFieldFlags.Labels, new LabelsFieldController(clashTest, CheckTestHasAdminAccess));

            // Import settings is not expandable, so it joins the field list but not the map.
            AddField(new ImportSettingsFieldController(clashTest, CheckTestHasAccessAndIsCheckedOutAndCanOpenImportPopup));
        }

        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
            // Reference comparison with this item's wrapper; changes to other tests are ignored.
            if(this.clashTest == clashTest)
            {
                foreach (var field in fields)
                {
                    field.RefreshView();
                }
            }
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            // Applied before the fields get their view, so each expandable field's first refresh
            // already draws the cached state.
            ApplyExpandedFieldsCache();
            foreach (var field in fields)
            {
                field.SetView(view);
            }
        }

        public void ReleaseView()
        {
            // Captured before the fields release their views.
            RefreshExpandedFieldsCache();
            foreach (var field in fields)
            {
                field.ReleaseView();
            }
        }

        private void RefreshExpandedFieldsCache()
        {
            // The cache is rebuilt from scratch, so a field that is collapsed now loses its bit.
            expandedFieldsCache = ExpandableFieldFlags.NONE;
            foreach (var item in expandableFields)
            {
                var fieldFlag = item.Key;
                var isExpanded = item.Value.IsExpanded;
                if (isExpanded)
                {
                    // ORs in each expanded field's flag; for example, Type (8) and Grouping (128)
                    // expanded give 136.
                    expandedFieldsCache = expandedFieldsCache | fieldFlag;
                }
            }
        }

        private void ApplyExpandedFieldsCache()
        {
            foreach (var item in expandableFields)
            {
                var fieldFlag = item.Key;
                item.Value.IsExpanded = CheckFieldExpandedInCache(fieldFlag);
            }
        }

        private bool CheckFieldExpandedInCache(ExpandableFieldFlags fieldFlag)
        {
            // A non-zero AND means the bit is set: with cache 136 and Type (8) the result is 8, so
            // Type is expanded.
            return (expandedFieldsCache & fieldFlag) != 0;
        }

        private void AddField(IFieldController fieldController)
        {
            fields.Add(fieldController);
            if (fieldController is IToggleConsumer toggleConsumer)
            {
                hotkeysQueue.Register(toggleConsumer);
            }
        }
        
        private void AddExpandableField(ExpandableFieldFlags fieldFlag, IExpandableFieldController fieldController)
        {
            expandableFields.Add(fieldFlag, fieldController);
            // Expandable fields also join the ordinary list, so they receive SetView, ReleaseView
            // and refreshes like the rest.
            AddField(fieldController);
        }

        private bool CheckTestHasEditAccess()
        {
            // Every check first refuses when the project disables all change operations.
            return !LoadedProject.AllChangeOperationsDisabled() && ClashTestsRightsHelper.HasRightsToEditClashTest(clashTest);
        }

        private bool CheckTestHasAdminAccess()
        {
            return !LoadedProject.AllChangeOperationsDisabled() && ClashTestsRightsHelper.HasAdminRightsForTest(clashTest);
        }

        private bool CheckTestHasAdminAccessAndIsCheckedOut()
        {
            return !LoadedProject.AllChangeOperationsDisabled() 
                   && ClashTestsRightsHelper.HasAdminRightsForTest(clashTest) 
                   && ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest);
        }

        private bool CheckTestHasAccessAndIsCheckedOutAndCanOpenImportPopup()
        {
            // Import also requires the import popup to accept this test.
            return ImportClashTestSettings.CanOpenWithTest(clashTest) && CheckTestHasAdminAccessAndIsCheckedOut();
        }

        public bool IsActive
        {
            get { return true; }
        }
        
        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }
    }
}
