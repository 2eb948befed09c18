/*
 * Walks a forest depth-first without recursion, keeping a stack of child enumerators in place of a
 * call stack. Subclasses supply each node's children through GetChildren. Subscribers to
 * OnNodeEnter can return false to skip a node's subtree. OnNodeLeave is raised when the children
 * of an entered node are used up. An optional stop predicate, polled before each node, ends the
 * walk early.
 */
using System;
using System.Collections.Generic;

namespace Evvirel
{
    public abstract class TreeTraverser<T>
    {
        public event Predicate<T> OnNodeEnter;
        public event Action OnNodeLeave;

        private readonly IEnumerable<T> _source;
        protected abstract IEnumerable<T> GetChildren(T item);

        /// <summary>
        /// Wraps one item as a one-element lazy sequence.
        /// </summary>
        protected static IEnumerable<T> Yield(T item)
        {
            yield return item;
        }

        protected TreeTraverser(IEnumerable<T> source)
        {
            _source = source;
        }

        public void Traverse(Func<bool> isStoppedFunc = null)
        {
            TraverseImpl(isStoppedFunc);
        }

        private void TraverseImpl(Func<bool> isStoppedFunc)
        {
            var stack = new Stack<IEnumerator<T>>();
            var firstEnumerator = _source.GetEnumerator();
            stack.Push(firstEnumerator);
            while (stack.Count > 0)
            {
                var currentEnumerator = stack.Peek();
                if (currentEnumerator.MoveNext())
                {
                    // The stop check runs before the enter event, so returning here skips the node
                    // just reached.
                    if (isStoppedFunc?.Invoke() ?? false)
                        return;
                    var currentItem = currentEnumerator.Current;
                    // With no subscriber every node is descended into; with several handlers, only
                    // the last handler's result counts.
                    bool isChildrenNeeded = OnNodeEnter?.Invoke(currentItem) ?? true;
                    if (isChildrenNeeded)
                    {
                        // The pushed enumerator is visited on the next loop pass, which gives
                        // pre-order: a node's whole subtree finishes before its next sibling.
                        stack.Push(GetChildren(currentItem).GetEnumerator());
                    }
                }
                else
                {
                    var poppedEnumerator = stack.Pop();
                    // The root enumerator belongs to no node, so popping it raises no leave event;
                    // every other pop pairs with exactly one enter that returned true.
                    if (poppedEnumerator != firstEnumerator) OnNodeLeave?.Invoke();
                    poppedEnumerator.Dispose();
                }
            }
        }
    }
}
