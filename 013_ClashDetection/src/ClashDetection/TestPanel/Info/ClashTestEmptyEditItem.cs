/*
 * Placeholder edit item for when no clash test is selected. It shows only a selected-tests count
 * of zero, ignores test changes and input, and reports itself inactive as a toggle consumer.
 */
using input2;

namespace ClashDetection.TestPanel.Info
{
    public class ClashTestEmptyEditItem : IEditItem, IToggleConsumer
    {
        private SelectedTestsFieldController infoField = new SelectedTestsFieldController(0);

        public bool IsActive
        {
            get { return false; }
        }

        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            infoField.SetView(view);
        }

        public void ReleaseView()
        {
            infoField.ReleaseView();
        }

        public void Consume(IReusableData inputData)
        {
        }

        public void Fill(Input2Log log)
        {
        }
    }
}
