/*
 * Info-severity queue message that offers a sync action as well as dismiss; handlers subscribe to
 * OnSyncCommand and OnDismissCommand, which FireOnSyncCommand and TriggerDismissCommand raise.
 */
using System;

namespace messagesqueue
{
    public class SyncMessage : IMessage
    {
        public event Action OnDismissCommand;
        public event Action OnSyncCommand;

        public bool IsRead { get; set; }
        public Severity Severity => Severity.Info;
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }

        public SyncMessage()
        {
            Guid = Guid.NewGuid();
            // Each instance gets its own Guid and the local time at construction.
            Created = DateTime.Now;
        }

        public void FireOnSyncCommand()
        {
            if (OnSyncCommand != null)
            {
                OnSyncCommand();
            }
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
            return new SyncMessagePresenter(this, prefabs.syncMessageViewPrefab);
        }
    }
}
