/*
 * Wraps another async process, forwarding every status property to it unchanged. It adds a
 * callback that receives the inner process when the wrapper is disposed.
 */
using amazon.lib;
using System;

namespace async
{
    public sealed class AsyncProcessWithFinisher : IAsyncProcess
    {
        private readonly IAsyncProcess process;
        private readonly Action<IAsyncProcess> finilizer;

        public AsyncProcessWithFinisher(IAsyncProcess process, Action<IAsyncProcess> finalizer)
        {
            this.process = process;
            this.finilizer = finalizer;
        }

        #region IAsyncProcess implementation

        public float Progress => process.Progress;

        public string Operation => process.Operation;

        public string Details => process.Details;

        public ResultInfo Result => process.Result;

        public bool IsCompleted => process.IsCompleted;

        public object ResultObject => process.ResultObject;

        public void Dispose()
        {
            // The finalizer runs only if the inner process has completed. It runs before the inner
            // process is disposed, so it can still read the result.
            if (process.IsCompleted && finilizer != null)
            {
                finilizer(process);
            }
            process.Dispose();
        }

        #endregion

        public override string ToString()
        {
            var s = base.ToString();
            s = string.Format("{0} ({1})", s, process);
            return s;
        }
    }
}
