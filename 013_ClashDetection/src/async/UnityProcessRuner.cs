/*
 * Runs the process routine as a Unity coroutine on the given MonoBehaviour, so each yielded
 * end-of-frame wait is honored. Dispose stops the coroutine before the base class disposes the
 * process.
 */
using System.Collections;
using UnityEngine;

namespace async
{
    public sealed class UnityProcessRuner : ProcessStateResolver
    {
        private readonly MonoBehaviour holder;

        private Coroutine coroutine;

        public UnityProcessRuner(MonoBehaviour component, IEnumerableProcess process) : base(process)
        {
            holder = component;
        }

        public override void Dispose()
        {
            if (coroutine != null)
            {
                holder.StopCoroutine(coroutine);
            }
            coroutine = null;
            base.Dispose();
        }

        protected override void Run(IEnumerator routine)
        {
            coroutine = holder.StartCoroutine(routine);
        }
    }
}
