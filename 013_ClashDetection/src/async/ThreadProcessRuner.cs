/*
 * Runs the whole process routine in one pass inside a MainThreadActions callback, advancing it to
 * the end without waiting between steps.
 */
using System.Collections;
using vim;

namespace async
{
    public sealed class ThreadProcessRuner : ProcessStateResolver
    {
        public ThreadProcessRuner(IEnumerableProcess process) : base(process)
        {
        }

        protected override void Run(IEnumerator routine)
        {
            MainThreadActions.Add(() => { while (routine.MoveNext()) ; });
        }
    }
}
