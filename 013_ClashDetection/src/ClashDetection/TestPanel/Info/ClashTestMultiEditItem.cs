/*
 * Builds the settings panel content for a selection of several clash tests. The constructor
 * creates a fixed set of field controllers, each with an access check that must hold for every
 * selected test. SetView, ReleaseView and refreshes pass through to all fields in order. Input
 * goes through a queue of the fields that are toggle consumers. The labels field's expanded state
 * is kept in a static so it carries over between selections.
 */
using System.Collections.Generic;
using input2;
using input2.tools;

namespace ClashDetection.TestPanel.Info
{
    public class ClashTestMultiEditItem : IEditItem, IToggleConsumer
    {
        private List<IFieldController> fields;
        private List<ClashTestDataWrapper> clashTests;
        private LabelsMultipleFieldController labelsField;

        private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Multi info");

        /// <summary>
        /// Static, so it is shared by all multi-selection items and restored on the next SetView.
        /// </summary>
        private static bool labelsFieldLastExpanded = false;
        
        public ClashTestMultiEditItem(List<ClashTestDataWrapper> clashTests)
        {
            this.clashTests = clashTests;
            fields = new List<IFieldController>();
            AddField(new SelectedTestsFieldController(clashTests.Count));

            AddField(new CheckoutTestsFieldController(clashTests, CheckHasEditAccessToAllTests));

            // With no checker, that controller treats access as granted, so its button is always
            // visible and the popup opens editable.
            AddField(new AccessRightsMultiFieldController(clashTests, null));
            AddField(new ImportSettingsFieldController(clashTests, CheckAllTestsHasAccessAndIsCheckedOutAndCanOpenImportPopup));
            AddField(new IssueAutomationMultipleActionsFieldController(clashTests, CheckHasAdminAccessAndIsCheckedOutAllTests));
            AddField(new MultiSelectPermissionFieldController(clashTests, CheckHasAdminAccessToAllTests));
            
            labelsField = new LabelsMultipleFieldController(clashTests, CheckHasAdminAccessToAllTests);
            AddField(labelsField);
        }

        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
            // Refreshes only when the changed test is in this selection, and then every field
            // refreshes, not just the affected one.
            if (clashTests.Contains(clashTest))
            {
                foreach (var field in fields)
                {
                    field.RefreshView();
                }
            }
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            // Restored before SetView so the labels field's first refresh already draws the saved
            // state.
            labelsField.IsExpanded = labelsFieldLastExpanded;
            foreach (var field in fields)
            {
                field.SetView(view);
            }
        }

        public void ReleaseView()
        {
            // Read before the fields release their views.
            labelsFieldLastExpanded = labelsField.IsExpanded;
            foreach (var field in fields)
            {
                field.ReleaseView();
            }
        }

        private void AddField(IFieldController fieldController)
        {
            fields.Add(fieldController);
            // Only fields implementing IToggleConsumer receive input, in the order they were
            // added.
            if (fieldController is IToggleConsumer toggleConsumer)
            {
                hotkeysQueue.Register(toggleConsumer);
            }
        }
        
        private bool CheckHasEditAccessToAllTests()
        {
            // Every check first refuses when the loaded project disables all change operations; an
            // empty selection would pass TrueForAll.
            return !LoadedProject.AllChangeOperationsDisabled() && clashTests.TrueForAll(ClashTestsRightsHelper.HasRightsToEditClashTest);
        }
        
        private bool CheckHasAdminAccessToAllTests()
        {
            return !LoadedProject.AllChangeOperationsDisabled() && clashTests.TrueForAll(ClashTestsRightsHelper.HasAdminRightsForTest);
        }
        
        private bool CheckHasAdminAccessAndIsCheckedOutAllTests()
        {
            // Every test needs both admin rights and to be local or locked by the current user on
            // this device.
            return !LoadedProject.AllChangeOperationsDisabled() 
                   && clashTests.TrueForAll(ClashTestsRightsHelper.HasAdminRightsForTest)
                   && clashTests.TrueForAll(ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice);
        }
        
        private bool CheckAllTestsHasAccessAndIsCheckedOutAndCanOpenImportPopup()
        {
            // Import also requires the import popup to accept this set of tests.
            return ImportClashTestSettings.CanOpenWithTests(clashTests) && CheckHasAdminAccessAndIsCheckedOutAllTests();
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
