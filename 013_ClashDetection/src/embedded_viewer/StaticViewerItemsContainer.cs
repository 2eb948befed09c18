/*
 * Items container over a copy of a list made at construction. The current item starts at the given
 * index; a bad index falls back to the first item with a warning, or to null if the list is empty.
 * Next and previous look up the neighbour of the current item through
 * ListUtil.FindConsecutiveElem. OnContextChanged is raised only when the current item actually
 * changes. The state queries use the same lookups, and the index comes from a reference search in
 * the copy.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace embedded_viewer
{
    public class StaticViewerItemsContainer : IItemsContainer
    {
        List<IViewerCaller> items = new List<IViewerCaller>();
        IViewerCaller current;
        bool isIssueItems;

        public event Action OnContextChanged;

        public StaticViewerItemsContainer(List<IViewerCaller> items, int index, bool isIssueItems)
        {
            // The list is copied, so later changes to the caller's list don't affect navigation.
            this.items = new List<IViewerCaller>(items);
            this.isIssueItems = isIssueItems;

            // The index is checked against the caller's list, which holds the same items as the
            // copy at this point.
            var verifiedIndex = aux.ListUtil.CheckIndexInRange(items, index);
            if(verifiedIndex.HasValue)
            {
                current = items[verifiedIndex.Value];
            }
            else
            {
                current = null;
                Debug.LogWarning("Exception: [StaticViewerItemsContainer] wrong index");
                if(items.Count > 0)
                {
                    current = items[0];
                }
            }

        }

        public void Activate()
        {

        }

        public void Deactivate()
        {

        }

        IViewerCaller IItemsContainer.GetCurrent()
        {
            return current;
        }

        void IItemsContainer.GoNext()
        {
            TrySetConsecutiveItemAsCurrent(true);
        }

        void IItemsContainer.GoPrevious()
        {
            TrySetConsecutiveItemAsCurrent(false);
        }

        void IItemsContainer.GetNextPreviousState(out NextPrevData? state)
        {
            state = new NextPrevData(this.HasNext(), HasPrevious());
        }

        void IItemsContainer.GetCurrentIndex(out IndexData? state)
        {
            state = new IndexData(GetCurrentIndex(), items.Count);
        }

        int GetCurrentIndex()
        {
            // == on the interface compares references, so with duplicate entries the first match
            // wins. A null current gives -1.
            return items.FindIndex(v => v == current);
        }


        bool HasNext()
        {
            return this.HasConsecutive(true);
        }

        bool HasPrevious()
        {
            return this.HasConsecutive(false);
        }

        bool HasConsecutive(bool next)
        {
            return GetConsecutive(next) != null;
        }

        /// <summary>
        /// When no neighbour is returned, the current item and the event stay unchanged.
        /// </summary>
        void TrySetConsecutiveItemAsCurrent(bool next)
        {
            var item = GetConsecutive(next);
            if (item != null)
            {
                current = item;
                OnContextChanged?.Invoke();
            }
        }

        IViewerCaller GetConsecutive(bool next)
        {
            return aux.ListUtil.FindConsecutiveElem(items, current, next);
        }

        bool IItemsContainer.IsIssueItems()
        {
            return this.isIssueItems;
        }
    }
    
}
