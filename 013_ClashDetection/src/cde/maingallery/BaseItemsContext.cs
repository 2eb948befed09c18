/*
 * Shared base for gallery contexts that list one kind of item model in a table inside a
 * MainGalleryModeView. Derived constructors feed models through TryAddItems, and loaders may add
 * more later. Each batch is filtered by the search wildcard and stored in items. Nothing reaches
 * the screen until ShowIn attaches a view: Refresh then builds the table presenter once from
 * everything stored so far and picks the items, loading or empty state. After that, each
 * TryAddItems call also pushes its batch to the presenter and may switch the view between empty
 * and items, until Dispose drops the view and presenter.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using cde.multioperations;

namespace cde.maingallery
{
   public abstract class BaseItemsContext<DATA, PRESENTER> : IItemsContext, IPathSourceProvider, IFileOpenerFacade
      where DATA : class, IMainGalleryItemModel
      where PRESENTER : MainGalleryRowPresenter<DATA>
   {
      /// <summary>
      /// Raised at the end of every TryAddItems call, even when the batch was empty after filtering
      /// or no view is attached.
      /// </summary>
      public event Action OnReceivedAdditionalData;

      private TableHeaderPresenter headerPresenter;

      private MainGalleryTablePresenter<DATA, PRESENTER> tablePresenter;
      private MainGalleryModeView view;

      /// <summary>
      /// Every model accepted so far, in arrival order; a newly created table presenter is filled
      /// from it in Refresh.
      /// </summary>
      private List<DATA> items = new List<DATA>();
      /// <summary>
      /// Only applied while the view has no selection yet.
      /// </summary>
      private IMainGalleryItemId itemToSelect;

      protected SearchParams searchData;
      /// <summary>
      /// Only stored by SetOffline; the view gets it on the next RefreshSecondaryData call.
      /// </summary>
      private bool isOffline;

      public BaseItemsContext(bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData = null,
         IMainGalleryItemId itemToSelect = null)
      {
         this.searchData = searchData;
         this.itemToSelect = itemToSelect;

         this.headerPresenter = headerPresenter;
         SetOffline(isOffline);
      }

      public void ShowIn(MainGalleryModeView view)
      {
         this.view = view;
         // Calling ShowIn again reuses the existing presenter and picks the view state anew.
         Refresh();
      }

      public void TryOpen(FileOpener.TargetData target, bool openAsDoc)
      {
         if (tablePresenter != null)
         {
            FileOpener.TryOpen(tablePresenter.GetFileModelsWithCurrentSorting(), target, openAsDoc);
         }
      }

      private void Refresh()
      {
         if (view == null)
         {
            return;
         }

         // The presenter is created on the first Refresh with a view and seeded with every item
         // gathered before then; later batches reach it through TryAddItems.
         if (tablePresenter == null)
         {
            tablePresenter = CreateTablePresenter(view.TablePrefabSource);
            tablePresenter.AddItems(items);
         }

         // Items take priority over loading, and loading over empty, so a search that is still
         // running with no hits yet shows loading.
         if (tablePresenter.ItemsCount > 0)
         {
            view.ShowItems(headerPresenter, tablePresenter);
            TryShowSelectedItem(view);
         }
         else if (IsWaitingForAdditionalData)
         {
            view.ShowLoading(headerPresenter);
         }
         else
         {
            ShowEmptyInView();
         }

         view.SetSearchData(searchData);
         view.SetTreeTraceDataProvider(this);
         RefreshSecondaryData();
      }

      /// <summary>
      /// Picks the empty message: none without a search, a plain no-matches text when subfolders
      /// were searched, and otherwise a String.Format text naming the current folder for a search
      /// limited to that folder.
      /// </summary>
      private void ShowEmptyInView()
      {
         if (searchData == null)
         {
            view.ShowEmpty(headerPresenter, null);
         }
         else if (searchData.includeSubfolders)
         {
            view.ShowEmpty(headerPresenter, aux.UserText.NoMatchesFound);
         }
         else
         {
            view.ShowEmpty(headerPresenter, String.Format(aux.UserText.NoMatchesFoundTrySearchSubfoldersFormat, GetCurrentFolderName()));
         }
      }

      /// <summary>
      /// Does nothing before ShowIn or after Dispose, since the view reference is null then.
      /// </summary>
      protected void RefreshSecondaryData()
      {
         if (view != null)
         {
            view.SetOffline(isOffline);
            view.SetSecondaryContextData(GetCurrentFolderName(), IsWaitingForAdditionalData);
         }
      }

      protected void TryAddItems(List<DATA> additionalItems)
      {
         // With no search data or an empty search value the batch passes unchanged; otherwise only
         // names matching the wildcard regex are kept.
         if (searchData != null && !string.IsNullOrEmpty(searchData.ValueStr))
         {
            additionalItems = additionalItems.FindAll(x => { return searchData.WildcardRegex.IsMatch(x.Name); });
         }

         // Both flags are taken before AddRange because they compare against the items held before
         // this batch. Example: nothing held, 3 models arrive and 2 match, so wereNoItemsBefore
         // switches the view to items; if 0 match and IsWaitingForAdditionalData is false,
         // noItemsInAdd shows the empty state instead.
         bool wereNoItemsBefore = items.Count == 0 && additionalItems.Count > 0;
         bool noItemsInAdd = items.Count == 0 && additionalItems.Count == 0 && !IsWaitingForAdditionalData;
         items.AddRange(additionalItems);

         // Before ShowIn or after Dispose the batch is only stored, and Refresh hands it to the
         // presenter later.
         if (tablePresenter != null && view != null)
         {
            if (wereNoItemsBefore)
            {
               view.ShowItems(headerPresenter, tablePresenter);
            }
            else if (noItemsInAdd)
            {
               ShowEmptyInView();
            }

            tablePresenter.AddItems(additionalItems);
            RefreshSecondaryData();
            // The new batch may contain the item to select, so selection is retried after each
            // add.
            TryShowSelectedItem(view);
         }

         OnReceivedAdditionalData?.Invoke();
      }

      protected void SetOffline(bool isOffline)
      {
         this.isOffline = isOffline;
      }

      private void TryShowSelectedItem(MainGalleryModeView view)
      {
         // Selection is attempted only when TryCreate yields a value and the view has nothing
         // selected, so an existing selection is left as is.
         NN<IMainGalleryItemId>? itemId = NN<IMainGalleryItemId>.TryCreate(itemToSelect);
         if (itemId != null && view.SelectedItem == null)
         {
            view.TrySelectItemById(itemId.Value);
         }
      }

      /// <summary>
      /// Clears only the view and presenter references; items and searchData stay. Derived classes
      /// extend this to stop their loaders.
      /// </summary>
      public virtual void Dispose()
      {
         tablePresenter = null;
         view = null;
      }

      public abstract PathSource GetOwnPathSource();
      public abstract PathSource GetPathSourceForItem(BoxItemModel item);
      public abstract PathSource GetPathSourceForItem(IProcoreItemModel item);
      public abstract PathSource GetPathSourceForItem(ForgeFolderModel item);
      public abstract PathSource GetPathSourceForItem(ForgeFileModel item);

      public abstract IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider);

      /// <summary>
      /// False by default; search contexts override it to report that more batches may come, which
      /// makes Refresh show loading and keeps TryAddItems from showing empty.
      /// </summary>
      protected virtual bool IsWaitingForAdditionalData { get { return false; } }

      protected abstract string GetCurrentFolderName();

      /// <summary>
      /// Called once, from the first Refresh with a view, using that view's prefab source.
      /// </summary>
      protected abstract MainGalleryTablePresenter<DATA, PRESENTER> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource);
   }
}
