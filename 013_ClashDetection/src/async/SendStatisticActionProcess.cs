/*
 * Sends a statistics payload under a fixed key through RevisionControl.SendStats, either inline
 * via Action or on a thread-pool worker via Activate. The constructor rejects a null or empty
 * payload. Action records the outcome, sets progress to 1, marks the process completed and returns
 * the result code.
 */
using amazon.lib;
using System;
using System.Threading;
using UnityEngine;

namespace async
{
    public sealed class SendStatisticActionProcess : IAsyncProcess
    {
        private const string sendKey = "Evvirel_viewer";

        private string data;

        public SendStatisticActionProcess(string _data)
        {
            data = _data;

            Progress = 0f;
            IsCompleted = false;

            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException();
            }
        }

        public float Progress { get; private set; }
        public string Operation { get; private set; }
        public string Details { get; private set; }
        public ResultInfo Result { get; private set; }
        public bool IsCompleted { get; private set; }
        public object ResultObject { get; private set; }

        /// <summary>
        /// timeoutMs defaults to 0 and goes to SendStats unchanged. Progress and IsCompleted are
        /// set whether or not the send threw.
        /// </summary>
        public amazon.lib.Result Action(int timeoutMs = 0)
        {
            try
            {
                Progress = 0f;
                Result = amazon.lib.RevisionControl.SendStats(sendKey, data, timeoutMs);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Result = new ResultInfo(amazon.lib.Result.Started, null, e);
            }

            Progress = 1f;
            IsCompleted = true;

            return Result.res;
        }

        /// <summary>
        /// The return value of Action is discarded here, so callers read Result and IsCompleted
        /// instead.
        /// </summary>
        public void Activate()
        {
            ThreadPool.QueueUserWorkItem((object state) =>
            {
                Action();
            });
        }

        public void Dispose() {}
    }
}
