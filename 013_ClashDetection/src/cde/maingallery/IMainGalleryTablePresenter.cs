/*
 * Contract for the gallery table: it takes a view, holds the selected item and item count,
 * re-sorts, selects by id, and refreshes single rows or multi-operation state, returning selection
 * counts. Events report requests to open the selection, count and selection changes, and
 * multi-select requests, which carry the affected models and a flag.
 */
using cde.multioperations;
using input2;
using System;
using System.Collections.Generic;

namespace cde.maingallery
{
    public interface IMainGalleryTablePresenter : IToggleConsumer
    {
        event System.Action OnOpenSelectedItemRequested;
        event System.Action OnItemsCountChanged;
        event System.Action OnSelectedItemChanged;
        event System.Action<System.Collections.Generic.List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;

        void SetView(MainGalleryTableView view);
        MultiSelectItemCount RefreshMultiOperations(MultiOperationType type, IMultiOperationSelectionChecker dataProvider);
        void TryRefreshSingleItemByData(IMainGalleryItemModel item);
        void TrySelectItemById(NN<IMainGalleryItemId> id);
        void ToggleCommonMultiSelectionState();
        void ReSortPresenters();
        System.Collections.Generic.List<IMainGalleryItemModel> GetFileModelsWithCurrentSorting();

        IMainGalleryItemModel SelectedItem { get; }
        int ItemsCount { get; }
    }
}
