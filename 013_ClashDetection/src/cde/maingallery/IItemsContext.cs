/*
 * Joins gallery context, path lookup and file opening, and adds an extra-data event and a
 * selection-checker factory.
 */
using System;

namespace cde.maingallery
{
    public interface IItemsContext : IMainGalleryContext, IPathSourceProvider, IFileOpenerFacade
    {
        event Action OnReceivedAdditionalData;
        IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(multioperations.IMultiOperationDataProvider dataProvider);
    }
}
