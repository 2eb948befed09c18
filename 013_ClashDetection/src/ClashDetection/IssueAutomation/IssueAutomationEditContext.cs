/*
 * Builds one edit controller per issue field from the popup's editor views and acts as a single
 * input consumer over all of them. The controllers are kept in a list in construction order.
 * IsActive, Consume and Fill walk that list, and CollapseDropdowns closes every field's picker.
 * Callers reach a specific controller through its property to open an edit.
 */
using System.Collections.Generic;
using System.Linq;

namespace ClashDetection.IssueAutomation
{
    public class IssueAutomationEditContext : input2.IToggleConsumer
    {
        public StampEditController StampEditController { get; }
        public PriorityEditController PriorityEditController { get; }
        public DeadlineEditController DeadlineEditController { get; }
        public AssigneeEditController AssigneeEditController { get; }
        public WatchersEditController WatchersEditController { get; }
        public TagsEditController TagsEditController { get; }
        public SearchSetsEditController SearchSetsEditController { get; }

        /// <summary>
        /// Holds the same seven controllers as the properties. A controller added to the class must
        /// also be added here, or it will receive no input and will not appear in the log.
        /// </summary>
        private List<input2.IToggleConsumer> hotkeyConsumers = new List<input2.IToggleConsumer>();

        public IssueAutomationEditContext(IssueAutomationPopup.EditorViews editorViews)
        {
            StampEditController = new StampEditController(editorViews.stampPicker, editorViews.dropdownItemStamp);
            hotkeyConsumers.Add(StampEditController);
            PriorityEditController = new PriorityEditController(editorViews.priorityPicker);
            hotkeyConsumers.Add(PriorityEditController);
            DeadlineEditController = new DeadlineEditController(editorViews.deadlinePicker);
            hotkeyConsumers.Add(DeadlineEditController);
            AssigneeEditController = new AssigneeEditController(editorViews.assigneePicker, editorViews.dropdownItemSimple);
            hotkeyConsumers.Add(AssigneeEditController);
            WatchersEditController = new WatchersEditController(editorViews.watchersPicker, editorViews.dropdownItemMulti);
            hotkeyConsumers.Add(WatchersEditController);
            TagsEditController = new TagsEditController(editorViews.tagsPicker);
            hotkeyConsumers.Add(TagsEditController);
            SearchSetsEditController = new SearchSetsEditController(editorViews.searchSetsPicker);
            hotkeyConsumers.Add(SearchSetsEditController);
        }

        public void CollapseDropdowns()
        {
            StampEditController.CollapseDropdown();
            PriorityEditController.CollapseDropdown();
            DeadlineEditController.CollapseDropdown();
            AssigneeEditController.CollapseDropdown();
            WatchersEditController.CollapseDropdown();
            TagsEditController.CollapseDropdown();
            SearchSetsEditController.CollapseDropdown();
        }

        /// <summary>
        /// True when at least one controller is active, and false when none is.
        /// </summary>
        public bool IsActive => hotkeyConsumers.Any(x => x.IsActive);

        public void Consume(input2.IReusableData inputData)
        {
            // Input goes to every active controller in list order, not only to the first, so if
            // two pickers are active at once both receive the same input.
            foreach (var toggleConsumer in hotkeyConsumers)
            {
                if (toggleConsumer.IsActive)
                    toggleConsumer.Consume(inputData);
            }
        }

        public void Fill(input2.Input2Log log)
        {
            log.Add("Issue Automation Edit Context");
            // The tab nests each controller's log lines under this heading, so AddTab and
            // RemoveTab must stay paired.
            log.AddTab();
            {
                foreach (var toggleConsumer in hotkeyConsumers)
                    toggleConsumer.Fill(log);
            }
            log.RemoveTab();
        }
    }
}
