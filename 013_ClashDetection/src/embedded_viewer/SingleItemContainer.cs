/*
 * Items container for a single viewer caller. Activation and navigation do nothing, and the
 * next/previous and index queries report null, so no navigation is offered. GetCurrent always
 * returns the item given at construction.
 */
using System;

namespace embedded_viewer
{
    public class SingleItemContainer : IItemsContainer
    {
        IViewerCaller item;
        bool isIssueItem;

        public event Action OnContextChanged;

        public IViewerCaller GetCurrent()
        {
            return item;
        }

        private void Fire()
        {
            OnContextChanged?.Invoke();
        }

        public SingleItemContainer(IViewerCaller item, bool isIssueItem)
        {
            this.item = item;
            this.isIssueItem = isIssueItem;
        }

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void GoNext()
        {

        }

        public void GoPrevious()
        {

        }

        /// <summary>
        /// Null rather than a false/false pair tells callers there is no navigation state at all.
        /// </summary>
        public void GetNextPreviousState(out NextPrevData? state)
        {
            state = null;
        }

        public void GetCurrentIndex(out IndexData? state)
        {
            state = null;
        }

        bool IItemsContainer.IsIssueItems()
        {
            return this.isIssueItem;
        }
    }
    
}
