/*
 * Keeps distinct non-null items in insertion order and exposes the latest one still present as the
 * top; withdrawing it makes the previously put item the top again.
 */
using System;
using System.Collections.Generic;


namespace aux
{
    public class PrecedenceList<T> where T : class
    {
        private readonly List<T> collection = new List<T>();

        public bool Put(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }

            // Putting an item already held returns false and leaves its position unchanged, so it
            // does not move to the top.
            if (collection.Contains(item))
            {
                return false;
            }

            collection.Add(item);

            return true;
        }

        public bool Withdraw(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }

            return collection.Remove(item);
        }

        public T Peek()
        {
            int count = collection.Count;
            if (count == 0)
            {
                throw new InvalidOperationException();
            }
            return collection[count - 1];
        }

        public int Count
        {
            get { return collection.Count; }
        }
    }
}
