/*
 * Preset editor mode for viewing. When constructed, it puts the view into the non-editing state
 * and subscribes to close requests, which simply hide the window. Close removes that subscription.
 */
namespace PresetEditor
{
    public class DefaultMode : SSet.IMode
    {
        private PresetEditorController.Context context;

        public DefaultMode(PresetEditorController.Context context)
        {
            this.context = context;
            context.viewer.SetIsEditingState(false);

            SubscribeToEvents();
        }

        public void Activate()
        {
        }

        public void Close()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            context.controller.CloseWindowRequested += OnCloseBtnClicked;
        }

        private void UnsubscribeFromEvents()
        {
            context.controller.CloseWindowRequested -= OnCloseBtnClicked;
        }

        private void OnCloseBtnClicked()
        {
            context.SetIsVisible(false);
        }
    }
}
