/*
 * HashSet that raises OnCountWasChanged with the new Count whenever Add, Remove or Clear actually
 * changes its size.
 */
using System;
using System.Collections.Generic;


namespace aux
{
    public class NotifyingHashSet<T> : HashSet<T>
    {
        public event Action<int> OnCountWasChanged;
        /// <summary>
        /// These methods hide rather than override the base ones, so calls through a
        /// HashSet&lt;T&gt; or ISet&lt;T&gt; reference, or UnionWith and similar, raise no event.
        /// </summary>
        public new bool Add(T item)
        {
            bool v = base.Add(item);

            if (v)
            {
                FireOnCountWasChanged();
            }

            return v;
        }

        public new void Clear()
        {
            int lastCount = Count;

            base.Clear();

            if (lastCount != Count)
            {
                FireOnCountWasChanged();
            }
        }

        public new bool Remove(T item)
        {
            bool v = base.Remove(item);

            if (v)
            {
                FireOnCountWasChanged();
            }

            return v;
        }

        private void FireOnCountWasChanged()
        {
            if (OnCountWasChanged != null)
            {
                OnCountWasChanged(Count);
            }
        }
    }
}
