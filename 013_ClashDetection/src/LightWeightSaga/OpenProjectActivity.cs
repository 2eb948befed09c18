/*
 * DoWork ends on its first step and never sets WorkLog.
 */
using System.Collections;

namespace LightWeightSaga
{
    public class OpenProjectActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            yield break;
        }
    }
}
