/*
 * Drives an IEnumerableProcess from start to finish and leaves only the scheduling of the driving
 * routine to subclasses. Run builds a routine that activates the process, advances its steps,
 * waits frame by frame while the process is Suspended, and stops early once it is Terminated. If
 * the steps run out while the process is still InProgress, the routine marks it Completed.
 * Disposing the resolver disposes the process it was given.
 */
using System;
using System.Collections;
using UnityEngine;

namespace async
{
    public abstract class ProcessStateResolver : IDisposable
    {
        private readonly IEnumerableProcess process;

        public ProcessStateResolver(IEnumerableProcess process)
        {
            this.process = process;
        }

        public virtual void Dispose()
        {
            if (process != null)
            {
                process.Dispose();
            }
        }

        public void Run()
        {
            var routine = GetRoutine(process);
            Run(routine);
        }

        protected abstract void Run(IEnumerator routine);

        private IEnumerator GetRoutine(IEnumerableProcess process)
        {
            if (process == null || process.ExecutionState != ExecutionStateEnum.ReadyToStart)
            {
                yield break;
            }

            var iter = process.Activate();
            while (iter.MoveNext())
            {
                // After each step the routine yields at least one end-of-frame wait, and it keeps
                // waiting while the process is suspended.
                do
                {
                    yield return new WaitForEndOfFrame();
                }
                while (process.ExecutionState == ExecutionStateEnum.Suspended);

                if (process.ExecutionState == ExecutionStateEnum.Terminated)
                {
                    Debug.LogFormat("_______ {0} ______\nhas been broken, state: {1}", process, process.ExecutionState);
                    yield break;
                }
            }

            while (process.ExecutionState == ExecutionStateEnum.Suspended)
            {
                yield return new WaitForEndOfFrame();
            }

            if (process.ExecutionState == ExecutionStateEnum.InProgress)
            {
                process.ExecutionState = ExecutionStateEnum.Completed;
            }
        }
    }
}
