// New in the build: written from its callers (ActivityHost runs queued slips one at a time as
// coroutines; TestSaga builds them from work items; WorkItem points back at its slip).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LightWeightSaga
{
    /// <summary>
    /// Work items run in order, each activity as a coroutine of the host. A failed activity stops
    /// the slip; the logs that the activities which ran set are handed to the finish callback.
    /// </summary>
    public class RoutingSlip
    {
        private readonly Queue<WorkItem> nextWorkItems = new Queue<WorkItem>();
        private readonly List<WorkLog> completedWorkLogs = new List<WorkLog>();

        public RoutingSlip(IEnumerable<WorkItem> workItems)
        {
            foreach (var workItem in workItems)
            {
                workItem.RoutingSlip = this;
                nextWorkItems.Enqueue(workItem);
            }
        }

        public bool IsCompleted => nextWorkItems.Count == 0;

        public IEnumerator Process(MonoBehaviour host, Action<IEnumerable<WorkLog>> onFinish)
        {
            while (!IsCompleted)
            {
                var workItem = nextWorkItems.Dequeue();
                var activity = workItem.Activity;
                yield return host.StartCoroutine(activity.DoWork(workItem));
                // An activity that set no log (OpenProjectActivity) is not logged.
                if (activity.WorkLog == null)
                    continue;
                completedWorkLogs.Add(activity.WorkLog);
                if (activity.WorkLog.Result == WorkResult.Failed)
                {
                    nextWorkItems.Clear();
                }
            }
            onFinish?.Invoke(completedWorkLogs);
        }
    }
}
