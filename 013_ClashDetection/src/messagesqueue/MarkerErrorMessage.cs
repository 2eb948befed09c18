/*
 * Adapts one vim.MarkerError into a queue message of Error severity, taking its Guid and creation
 * time from the error and building a MarkerErrorMessagePresenter from the matching prefab.
 */
using System;

namespace messagesqueue
{
    public class MarkerErrorMessage : IMessage
    {
        public event Action OnDismissCommand;

        public Severity Severity => Severity.Error;
        public Guid Guid => Data.GUID;
        public DateTime Created => Data.created;

        public vim.MarkerError Data { get; private set; }

        /// <summary>
        /// Read state is stored on the wrapped error itself, so every wrapper of the same error
        /// sees the same flag.
        /// </summary>
        public bool IsRead { get => Data.readed; set => Data.readed = value; }

        public MarkerErrorMessage(vim.MarkerError data)
        {
            Data = data;
        }

        public void TriggerDismissCommand()
        {
            if (OnDismissCommand != null)
            {
                OnDismissCommand();
            }
        }

        public IMessagePresenter CreateQueueViewPresenter(MessagePresenterPrefabs prefabs)
        {
            return new MarkerErrorMessagePresenter(this, prefabs.markerErrorMessagePrefab);
        }
    }
}
