using System;
using System.Collections.Generic;
using vim;

namespace messagesqueue
{
    using Marker = vim.Marker;
    /// <summary>
    /// Holds every message for the loaded project and tracks the highest unread severity shown by
    /// the notifier.
    /// </summary>
    public class MessagesQueue
    {
        public static MessagesQueue Instance => aux.LSingleton<MessagesQueue>.Instance;
        /// <summary>
        /// Bit in a marker operation's uploading fields that marks the upload as touching the
        /// issue-tracker id.
        /// </summary>
        private const ulong ProcoreIdUploadField = 1ul << 26;

        public event Action<IMessage> OnMessageAdded;
        public event Action<IMessage> OnMessageRemoved;
        public event Action<MarkerError> OnProcoreErrorAdded;
        public event Action OnCloseViewRequired;

        public EventedPropertyGet<Severity> HighestUnreadSeverity => highestUnreadSeverity;
        private EventedProperty<Severity> highestUnreadSeverity = new EventedProperty<Severity>();

        private List<IMessage> messages = new List<IMessage>();
        private ProcoreDetachErrorAggregate procoreDetachErrors;

        public MessagesQueue()
        {
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
        }

        public IEnumerable<IMessage> GetMessagesForDisplay()
        {
            // Sorts the live list in place, newest first. Callers get the list itself, not a copy.
            messages.Sort((x, y) => y.Created.CompareTo(x.Created));
            return messages;
        }

        public void MarkAllMessagesAsRead()
        {
            foreach (var message in messages)
            {
                message.IsRead = true;
            }
            highestUnreadSeverity.Value = Severity.NONE;
        }

        public void AddSimpleMessage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            var msg = CreateSimpleMesage(severity, source, messageFormat, formatArgs);
            AddMessage(msg);
        }

        private SimpleMessage CreateSimpleMesage(Severity severity, string source, string messageFormat, params object[] formatArgs)
        {
            var message = new SimpleMessage(severity, source, messageFormat, formatArgs);
            message.OnDismissCommand += () => RemoveMessage(message);
            return message;
        }

        private void HandleMarkerErrorAdded(vim.MarkerError rawData)
        {
            // Attach errors are dropped here. Detach errors go into the single aggregate, and all
            // other errors become separate messages.
            if (!IsProcoreAttachOperationError(rawData))
            {
                if (IsProcoreDetachOperationError(rawData))
                {
                    AddProcoreDetachError(rawData);
                }
                else
                {
                    AddMarkerError(rawData);
                }
            }
        }

        private void AddMarkerError(vim.MarkerError rawData)
        {
            var msg = CreateMarkerErrorMessage(rawData);
            // CreateMarkerErrorMessage has already added the message to the list. This step
            // recomputes severity, unlike AddMessage, because the error may already be read.
            UpdateHighestUnreadSeverity();
            OnMessageAdded?.Invoke(msg);
        }

        private MarkerErrorMessage CreateMarkerErrorMessage(vim.MarkerError rawData)
        {
            var message = new MarkerErrorMessage(rawData);
            messages.Add(message);
            message.OnDismissCommand += () => HandleMarkerErrorDismiss(message);
            return message;
        }

        public void AddSyncMessage(SyncMessage message)
        {
            if (message == null)
            {
                return;
            }

            message.OnDismissCommand += () => RemoveMessage(message);
            message.OnSyncCommand += () =>
            {
                RemoveMessage(message);
                OnCloseViewRequired?.Invoke();
            };
            AddMessage(message);
        }

        public void AddMessage(IMessage message)
        {
            if (message == null)
            {
                return;
            }

            messages.Add(message);

            var severity = message.Severity;
            // Severity can only rise here; it is lowered only by a full recompute or by marking
            // all as read.
            if (highestUnreadSeverity.Value < severity)
            {
                highestUnreadSeverity.Value = severity;
            }

            OnMessageAdded?.Invoke(message);
        }

        private void HandleMarkerErrorDismiss(MarkerErrorMessage message)
        {
            RemoveMessage(message);
            message.Data.Remove();
        }

        private void AddProcoreDetachError(vim.MarkerError rawData)
        {
            // Only the first detach error raises OnMessageAdded. Later errors are merged into the
            // existing aggregate.
            if (procoreDetachErrors == null)
            {
                procoreDetachErrors = new ProcoreDetachErrorAggregate(rawData);
                procoreDetachErrors.OnDismissCommand += HandleProcoreDetachErrorDismiss;
                OnMessageAdded?.Invoke(procoreDetachErrors);
            }
            else
            {
                procoreDetachErrors.AddError(rawData);
            }
            UpdateHighestUnreadSeverity();
            OnProcoreErrorAdded?.Invoke(rawData);
        }

        private void HandleProcoreDetachErrorDismiss()
        {
            RemoveMessage(procoreDetachErrors);
            // Dismissing removes the underlying marker errors as well as the message.
            procoreDetachErrors.RemoveErrorsFromQueue();
            procoreDetachErrors = null;
        }

        private bool IsProcoreAttachOperationError(vim.MarkerError rawData)
        {
            // Attach and detach are told apart by whether the marker already has tracker data.
            return IsProcoreOperationError(rawData) && rawData.operation.in_marker.procore == null;
        }

        private bool IsProcoreDetachOperationError(vim.MarkerError rawData)
        {
            return IsProcoreOperationError(rawData) && rawData.operation.in_marker.procore != null;
        }

        private bool IsProcoreOperationError(vim.MarkerError rawData)
        {
            var operation = rawData.operation;
            if (operation == null ||
                operation.code != SMarkerOperation.Code.Change ||
                operation.in_marker == null)
            {
                return false;
            }

            return (operation.uploading_fields & ProcoreIdUploadField) != 0;
        }

        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            if (to == null)
            {
                Unload();
            }
            else
            {
                Load();
            }
        }

        private void Load()
        {
            // Existing errors are replayed before the live event is subscribed, so errors that
            // arrived before the load are included.
            foreach (var marker in Marker.api.Errors)
            {
                HandleMarkerErrorAdded(marker);
            }
            UpdateHighestUnreadSeverity();
            vim.Marker.api.OnMarkersAddedError += HandleMarkerErrorAdded;
        }

        private void Unload()
        {
            messages.Clear();
            // Unload clears the list but leaves the aggregate reference as it is.
            vim.Marker.api.OnMarkersAddedError -= HandleMarkerErrorAdded;
        }

        private void RemoveMessage(IMessage message)
        {
            messages.Remove(message);
            // Only removing a message at the current highest severity can lower it, so other
            // removals skip the recompute.
            if (message.Severity == highestUnreadSeverity.Value)
            {
                UpdateHighestUnreadSeverity();
            }
            OnMessageRemoved?.Invoke(message);
        }

        private void UpdateHighestUnreadSeverity()
        {
            Severity unreadSeverity = Severity.NONE;
            foreach (var msg in messages)
            {
                if (msg.IsRead)
                {
                    continue;
                }

                if (unreadSeverity < msg.Severity)
                {
                    unreadSeverity = msg.Severity;
                }

                // Error is the highest level, so the scan stops early once it is found.
                if (unreadSeverity == Severity.Error)
                {
                    break;
                }
            }
            highestUnreadSeverity.Value = unreadSeverity;
        }
    }
}
