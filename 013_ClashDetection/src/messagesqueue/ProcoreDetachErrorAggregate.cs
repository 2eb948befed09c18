/*
 * Gathers several marker errors into one Error-severity queue entry. It keeps the first error's
 * Guid, while Created follows the most recently added error. OnErrorAdded lets listeners react
 * when the group grows. The read flag, removal and the list of affected issues are all computed
 * over every stored error.
 */
using System;
using System.Collections.Generic;
using aux;

namespace messagesqueue
{
    public class ProcoreDetachErrorAggregate : IMessage
    {
        private List<vim.MarkerError> errors;

        public event Action OnDismissCommand;
        public event Action OnErrorAdded;

        public Severity Severity => Severity.Error;
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }

        public bool IsRead
        {
            // An empty group counts as unread; otherwise the group is read only when all of its
            // errors are read.
            get => errors.Count == 0 ? false : errors.TrueForAll(x => x.readed);
            set
            {
                foreach (var error in errors)
                {
                    error.readed = value;
                }
            }
        }

        public ProcoreDetachErrorAggregate(vim.MarkerError sourceError)
        {
            errors = new List<vim.MarkerError>();
            Guid = sourceError.GUID;

            AddError(sourceError);
        }

        /// <summary>
        /// There is no duplicate check, so adding the same error twice stores it twice.
        /// </summary>
        public void AddError(vim.MarkerError error)
        {
            errors.Add(error);
            Created = error.created;
            OnErrorAdded?.Invoke();
        }
        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }

        public void RemoveErrorsFromQueue()
        {
            foreach (var error in errors)
            {
                error.Remove();
            }
        }

        public List<MarkerComponent> GetAffectedIssues()
        {
            // Each marker is looked up once per Guid. A Guid with no matching marker still gets an
            // entry holding null, because List.Find returns null when nothing matches, and
            // GetAffectedIssueIds filters those out.
            var dict = new Dictionary<Guid, MarkerComponent>();
            foreach (var error in errors)
            {
                var markerGuid = error.operation.in_marker.GUID;
                if (!dict.TryGetValue(markerGuid, out MarkerComponent issue))
                {
                    issue = Singleton<Markers2>.Instance.markers.Find(x => x.data.GUID == markerGuid);
                    dict.Add(markerGuid, issue);
                }
            }
            return new List<MarkerComponent>(dict.Values);
        }

        public List<int> GetAffectedIssueIds()
        {
            // Ids come back in ascending order; for example, issues 12, 3 and 7 give 3, 7, 12.
            var ids = GetAffectedIssues().FindAll(x => x != null).ConvertAll(x => x.data.Id);
            ids.Sort();
            return ids;
        }

        public IMessagePresenter CreateQueueViewPresenter(MessagePresenterPrefabs prefabs)
        {
            return new ProcoreDetachErrorAggregatePresenter(this, prefabs.procoreAttachStateErrorAggregatePrefab);
        }
    }
}
