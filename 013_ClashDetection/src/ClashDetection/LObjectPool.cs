using System.Collections.Generic;

namespace ClashDetection
{
    /// <summary>
    /// A generic class that manages the lifecycle of objects, allowing for efficient reuse of objects without the
    /// overhead of continual allocation.
    /// </summary>
    /// <typeparam name="T">The type of element that will be stored in the object pool.</typeparam>
    public class LObjectPool<T> where T : new()
    {
        /// <summary>
        /// Recycled items are handed back last-in first-out. Nothing resets their state, and
        /// nothing stops the same item being pushed twice.
        /// </summary>
        private Stack<T> stack = new Stack<T>();

        public T Spawn()
        {
            T res;
            
            // When the pool is empty, a new instance is created, so Spawn never fails.
            if(stack.Count == 0)
            {
                res = new T();
            }
            else
            {
                res = stack.Pop();
            }
            
            return res;
        }
				
        public void Recycle(T element)
        {
            stack.Push(element);
        }
    }
}
