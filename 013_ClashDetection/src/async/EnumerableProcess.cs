/*
 * Base class for a process whose work is a sequence of float steps, tracked through a small state
 * machine. A subclass assigns Process; Activate then moves the state from ReadyToStart to
 * InProgress and returns an enumerator over those steps for a runner to advance. Operation,
 * Details, Progress and ExecutionState raise OnChanged only when their value actually changes, and
 * user decisions map onto Terminate or Continue. Dispose drops the step sequence and marks a
 * still-running process as Completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;

namespace async
{
    public abstract class EnumerableProcess : IEnumerableProcess
    {
        #region Changeable props

        string _operationName;
        public string Operation
        {
            get { return _operationName; }
            set
            {
                if (_operationName == value)
                {
                    return;
                }
                _operationName = value;
                FireOnChanged();
            }
        }

        string _information;
        public string Details
        {
            get { return _information; }
            set
            {
                if (_information == value)
                {
                    return;
                }
                _information = value;
                FireOnChanged();
            }
        }

        /// <summary>
        /// Progress starts at float.MinValue, and the constructor sets it to that again; a first
        /// real value such as 0 differs from it and raises OnChanged.
        /// </summary>
        float _progress = float.MinValue;
        public float Progress
        {
            get { return _progress; }
            set
            {
                if (Mathf.Approximately(_progress, value))
                {
                    return;
                }
                _progress = value;
                FireOnChanged();
            }
        }

        /// <summary>
        /// Every ExecutionStateEnum value at or above Completed counts as finished, so this depends
        /// on the declared order of the enum.
        /// </summary>
        public virtual bool IsCompleted => ExecutionState >= ExecutionStateEnum.Completed;

        public virtual ResultInfo Result { get; protected set; }

        public virtual object ResultObject => null;

        public event Action OnChanged;
        protected void FireOnChanged()
        {
            if (OnChanged != null)
            {
                OnChanged();
            }
        }
        #endregion

        #region Additional properties
        protected IEnumerable<float> Process { get; set; }

        public bool IsAbortable { get; protected set; }

        #endregion

        public EnumerableProcess()
        {
            Progress = float.MinValue;
            IsAbortable = false;
            Result = ResultInfo.Ok;
            // The field starts at None, so this assignment counts as a change and logs and fires
            // OnChanged, though no handler can be attached yet inside the constructor.
            ExecutionState = ExecutionStateEnum.ReadyToStart;
        }

        #region IEnumerableProcess implementation

        ExecutionStateEnum _executionState = ExecutionStateEnum.None;
        public ExecutionStateEnum ExecutionState
        {
            get { return _executionState; }
            set
            {
                if (_executionState == value)
                {
                    return;
                }
                var ld = _executionState;
                _executionState = value;
                Debug.LogFormat(string.Format("    '{0}' has changed state:\n{1} => {2}", Process, ld, _executionState));
                FireOnChanged();
            }
        }

        public void Continue()
        {
            ExecutionState = ExecutionStateEnum.InProgress;
        }

        public virtual void Terminate()
        {
            ExecutionState = ExecutionStateEnum.Terminated;
        }

        public void ProvideUserDecision(UserDecisionEnum decision)
        {
            ApplyUserDecision(decision);
        }

        public IEnumerator Activate()
        {
            // Activation works once. A process with no steps, or one not in ReadyToStart, returns
            // null, which callers must handle.
            if (Process == null || ExecutionState != ExecutionStateEnum.ReadyToStart)
            {
                return null;
            }
            ExecutionState = ExecutionStateEnum.InProgress;
            // Result is reset to Ok at start, so any value assigned before activation is
            // discarded.
            Result = ResultInfo.Ok;
            Debug.LogFormat("+++++++++ {0} ++++++++++\nhas been run", Process);
            return GetRoutine();
        }

        public virtual void Dispose()
        {
            Process = null;
            // Only an InProgress process is moved to Completed; a Terminated or Suspended one
            // keeps its state.
            if (ExecutionState == ExecutionStateEnum.InProgress)
            {
                ExecutionState = ExecutionStateEnum.Completed;
            }
            Debug.LogFormat("********* {0} ********\nhas been finished, result: {1}, executionState: {2}", Process, Result, ExecutionState);
        }
        #endregion

        protected virtual void ApplyUserDecision(UserDecisionEnum decision)
        {
            switch (decision)
            {
                // Abort and Stop both terminate; any other decision resumes the process by setting
                // InProgress.
                case UserDecisionEnum.Abort:
                case UserDecisionEnum.Stop:
                    Terminate();
                    break;
                default:
                    Continue();
                    break;
            }
        }

        protected virtual IEnumerator GetRoutine()
        {
            // Subclasses can override this to wrap or replace the enumerator; the float values it
            // yields are not read in this class.
            return Process.GetEnumerator();
        }

        public override string ToString()
        {
            return base.ToString() + string.Format(string.Format("\nProcess: {0}\nState: {1}\nResult: {2}", Process, ExecutionState, Result));
        }
    }
}
