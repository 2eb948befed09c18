/*
 * Base for saga steps: DoWork returns an IEnumerator and records its outcome in WorkLog.
 */
using System.Collections;

namespace LightWeightSaga
{
    public abstract class Activity
    {
        public abstract IEnumerator DoWork(WorkItem item);

        public WorkLog WorkLog { get; protected set; }
    }
}
