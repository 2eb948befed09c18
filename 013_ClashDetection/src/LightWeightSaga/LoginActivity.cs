/*
 * Always ends with a failed WorkLog whose ErrorMessage is the message of an exception raised and
 * caught inside DoWork, then yields once.
 */
using System;
using System.Collections;

namespace LightWeightSaga
{
    public class LoginActivity : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            //Check this Log mechanism
            WorkLog = new WorkLog(this, WorkResult.Failed);
            try
            {
                throw new Exception("My test exception!");
            }
            catch (Exception e)
            {
                WorkLog.ErrorMessage = e.Message;
            }

            yield return null;
        }
    }
}
