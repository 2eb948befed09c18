/*
 * Waits for the "timeout" argument in seconds, then logs the "message" argument as a warning;
 * WorkLog is set to Ok before either happens.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LightWeightSaga
{
    public class TestStringToLogActivityWithTimeout : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {

            WorkLog = new WorkLog(this, WorkResult.Ok);

            var args = item.Arguments;
            int timeout = 0;

            object timeoutObj;
            if (args.TryGetValue("timeout", out timeoutObj))
            {
                // Convert.ToInt32 accepts a numeric value or a numeric string; a missing key
                // leaves the wait at 0.
                timeout = Convert.ToInt32(timeoutObj);
            }


            Debug.Log($"Activity: {GetType()} WaitFor: {timeout}");

            // This actually just the point of this example
            yield return new WaitForSeconds(timeout);

            object msgObj;
            string msg = string.Empty;
            if (args.TryGetValue("message", out msgObj))
            {
                // A missing message logs an empty string.
                msg = Convert.ToString(msgObj);
            }

            //Write it out
            Debug.LogWarning(msg);
        }
    }
}
