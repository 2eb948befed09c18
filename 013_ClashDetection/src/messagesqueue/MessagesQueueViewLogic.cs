/*
 * Opens the message queue view and mirrors the view's visibility into IsViewVisibleProp.
 */
using aux;

namespace messagesqueue
{
    public class MessagesQueueViewLogic
    {
        private EventedProperty<bool> isViewVisibleProp = new EventedProperty<bool>();

        public IGetEventedProperty<bool> IsViewVisibleProp
        {
            get
            {
                return this.isViewVisibleProp;
            }
        }

        public void ShowView()
        {
            // The check runs before Instance is read, so the visibility handler is attached only
            // the first time the view is created and is not added again on later calls.
            bool wasInit = Singleton<MessagesQueueView>.IsInstantiated();
            Singleton<MessagesQueueView>.Instance.Show();

            if (!wasInit)
            {
                TypeHelper.SetHandlerAndRefresh(
                    Singleton<MessagesQueueView>.Instance.VisibleProp, 
                    this.View_OnVisibleChanged);
            }
        }

        private void View_OnVisibleChanged(bool visible)
        {
            this.isViewVisibleProp.Value = visible;
        }
    }
}
