/*
 * Holds a general queue message as a severity, a source string and a format string with its
 * arguments. Each message is stamped with a new Guid and the local creation time and is shown
 * through a SimpleMessagePresenter.
 */
using System;

namespace messagesqueue
{
    public class SimpleMessage : IMessage
    {
        public event Action OnDismissCommand;

        /// <summary>
        /// A plain settable flag, unlike the wrappers whose read state lives on an underlying
        /// error.
        /// </summary>
        public bool IsRead { get; set; }
        public Severity Severity { get; private set; }
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }

        public string Source { get; private set; }
        public string MessageFormat { get; private set; }
        /// <summary>
        /// The format and arguments are stored separately and are never combined here; with no
        /// extra arguments, params supplies an empty array.
        /// </summary>
        public object[] FormatArgs { get; private set; }

        public SimpleMessage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            Source = source;
            MessageFormat = messageFormat;
            FormatArgs = formatArgs;
            Severity = severity;
            Guid = Guid.NewGuid();
            Created = DateTime.Now;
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
            return new SimpleMessagePresenter(this, prefabs.simpleMessagePrefab);
        }
    }
}
