/*
 * Runs async processes one at a time. The first process queued becomes current at once, later ones
 * wait in a FIFO queue, and each call to Tick logs a finished current process and swaps in the
 * next. Changing the current process disposes the previous one and raises OnCurrentProcessChanged.
 * Reset disposes the current process and clears the waiting ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace async
{
    public sealed class ProcessesQueue
    {
        /// <summary>
        /// The buffer is static, so every queue instance shares it.
        /// </summary>
        private static StringBuilder stringBuffer = new StringBuilder();
        private readonly bool doesLogProccesses;

        private Queue<IAsyncProcess> processes = new Queue<IAsyncProcess>();

        public ProcessesQueue(bool doesLogProccesses = true)
        {
            this.doesLogProccesses = doesLogProccesses;
        }

        public event Action OnCurrentProcessChanged;

        public bool QueueProcess(IAsyncProcess process)
        {
            // Returns false for null or already completed input; true means the process became
            // current or was enqueued.
            if (process == null || process.IsCompleted)
            {
                return false;
            }

            // A process becomes current immediately only when nothing is running and nothing is
            // waiting, which keeps the queue order.
            if (processes.Count == 0 && CurrentProcess == null)
            {
                CurrentProcess = process;
            }
            else
            {
                processes.Enqueue(process);
                Debug.LogFormat("+++++++++++++++ process was enqueue, number in queue: {0}:\nnew: {1}\ncurrent: {2}", processes.Count, process, CurrentProcess);
            }

            return true;
        }

        private IAsyncProcess _currentProcess;
        public IAsyncProcess CurrentProcess
        {
            get { return _currentProcess; }
            private set
            {
                // Setting the same process again does nothing, so it is neither disposed nor
                // announced twice.
                if (_currentProcess == value)
                {
                    return;
                }
                if (_currentProcess != null)
                {
                    _currentProcess.Dispose();
                }
                _currentProcess = value;

                if (_currentProcess != null)
                {
                    Debug.LogFormat("+++++++++++++++ process was activated :\n{0}", _currentProcess);
                }

                if (OnCurrentProcessChanged != null)
                {
                    OnCurrentProcessChanged();
                }
            }
        }

        public void Reset()
        {
            if (CurrentProcess == null)
            {
                return;
            }
            stringBuffer.Clear();
            stringBuffer.Append("____________ terminated processes:");
            stringBuffer.AppendFormat(" - cur: {0}", CurrentProcess);
            foreach (var proc in processes)
            {
                stringBuffer.AppendFormat(" - {0}", proc);
            }
            Debug.LogFormat(stringBuffer.ToString());
            CurrentProcess = null;
            processes.Clear();
        }

        public void Tick()
        {
            if (CurrentProcess == null && processes.Count == 0)
            {
                return;
            }

            if (CurrentProcess != null && CurrentProcess.IsCompleted)
            {
                var mess = string.Format("____________________ process was finished\n{0} => result: '{1}', info: '{2}', object: '{3}'", CurrentProcess, CurrentProcess.Result, CurrentProcess.Details, CurrentProcess.ResultObject);
                // Successful results are logged only when logging was enabled in the constructor,
                // while failures are always logged as errors.
                if (CurrentProcess.Result.IsOk)
                {
                    if (doesLogProccesses)
                    {
                        Debug.Log(mess);
                    }
                }
                else
                {
                    Debug.LogError(mess);
                }
            }

            if (CurrentProcess == null || CurrentProcess.IsCompleted)
            {
                // The setter disposes the finished process on replacement, so a completed process
                // is disposed on the first Tick that sees it completed.
                CurrentProcess = processes.Count > 0 ? processes.Dequeue() : null;
            }
        }
    }
}
