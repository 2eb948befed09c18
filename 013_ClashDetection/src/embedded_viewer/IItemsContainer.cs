/*
 * Navigable item list for the viewer: activate or deactivate, get the current item, step next or
 * previous, and read position state through nullable out values.
 */
using System;

namespace embedded_viewer
{
    public interface IItemsContainer
    {
        event Action OnContextChanged;

        void Activate();
        void Deactivate();

        IViewerCaller GetCurrent();

        void GetNextPreviousState(out System.Nullable<NextPrevData> state);
        void GetCurrentIndex(out System.Nullable<IndexData> state);

        void GoNext();
        void GoPrevious();

        bool IsIssueItems();
    }
}
