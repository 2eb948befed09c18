/*
 * Connects a main-gallery view to item openers, a context controller, navigation history and a
 * shared multi-operation controller. Activate stores the view, subscribes every handler, hands the
 * view to the context controller, loads the open data into it and then sets the back/forward
 * buttons. Search, clear-search and refresh build new open data from the stored value and reopen
 * the whole main gallery through the Gallery singleton, while open requests go to the matching
 * opener. Items whose CDE flags a multi-operation will change are collected during selection,
 * marked dirty on apply, and forgotten whenever the current operation changes. Dispose expects
 * Activate to have run, since it calls Hide on the view without a null check.
 */
using aux;
using cde.multioperations;
using embedded_viewer;
using System.Collections.Generic;
using UnityEngine;
using ralveto.db;
using CdeItem = cde.treetrace.ITreeTraceElement;

namespace cde.maingallery
{
  public class MainGalleryMode : ICdeGalleryMode
  {
    MainGalleryModeView view;
    MainGalleryItemOpener itemsOpener;
    MainGalleryParentOpener parentOpener;
    TreeTraceElementOpener ttElementsOpener;
    MultiOperationItemConverter multiOperationItemConverter;
    MainGalleryContextController contextController;
    MultiOperationsController multiOperations;
    cde.navhistory.INavHistory navHistory;
    /// <summary>
    /// Refresh, search and clear-search derive new open data from this value through its CloneWith
    /// methods; the field itself is only assigned in the constructor.
    /// </summary>
    BaseOpenData openData;

    /// <summary>
    /// items whose CDE flags are marked dirty when the current multi-operation is applied (if CurrentOperationAffectsCDEItemFlags is true)
    /// </summary>
    HashSet<IMainGalleryItemModel> currentItemsWhichCDEFlagsWillBeAffectedByMultiop;


    public MainGalleryMode(cde.navhistory.INavHistory navHistory, MultiOperationsController multiOperations,
      BaseOpenData openData)
    {
      multiOperationItemConverter = new MultiOperationItemConverter();
      itemsOpener = new MainGalleryItemOpener();
      parentOpener = new MainGalleryParentOpener();
      ttElementsOpener = new TreeTraceElementOpener();
      currentItemsWhichCDEFlagsWillBeAffectedByMultiop = new HashSet<IMainGalleryItemModel>();

      // All three openers react to path source provider changes, but only itemsOpener also reacts
      // to file opener facade changes.
      contextController = new MainGalleryContextController(multiOperations,
        new List<IPathSourceProviderChangeHandler>
        {
          itemsOpener, parentOpener, ttElementsOpener
        },
        new List<IFileOpenerFacadeChangeHandler>
        {
          itemsOpener
        });

      this.openData = openData;
      this.navHistory = navHistory;
      this.multiOperations = multiOperations;


    }

    public void ShowIn(CdeGalleryUI ui)
    {
      ui.ShowMode(this);
    }

    /// <summary>
    /// Subscribe runs before SetView and LoadIn, so any event the view or the context controller
    /// raises while the data loads already reaches a handler here.
    /// </summary>
    public void Activate(MainGalleryModeView mainGalleryModeView)
    {
      this.view = mainGalleryModeView;

      Subscribe();

      contextController.SetView(this.view);
      openData.LoadIn(this.contextController);

      view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
    }

    void Subscribe()
    {
      view.OnOpenTreeTraceItemRequested += View_OnOpenTreeTraceItemRequested;
      view.OnBeginSearchRequested += View_OnBeginSearchRequested;

      view.OnMultiSelectItemsRequested += View_OnMultiSelectItemsRequested;
      view.OnApplyCurrentMultiOpRequested += View_OnApplyCurrentMultiOpRequested;
      view.OnCancelCurrentMultiOpRequested += View_OnCancelCurrentMultiOpRequested;
      view.OnExportMultiOpRequested += View_OnExportMultiOpRequested;
      view.OnMAOMultiOpRequested += View_OnMAOMultiOpRequested;
      view.OnToSheetMultiOpRequested += View_OnToSheetMultiOpRequested;

      view.OnErrorActionRequested += View_OnErrorActionRequested;

      view.OnOpenItemRequested += View_OnOpenItemRequested;
      view.OnOpenAsDoc += View_OnOpenAsDoc;
      // Opening a file's folder reuses the plain open handler, so it takes the same path as
      // opening an item with a default RevisionItemStruct.
      view.OnOpenFileFolder += View_OnOpenItemRequested;
      view.OnOpenItemWithSpecificRevisionRequested += View_OnOpenItemWithSpecificRevisionRequested;
      view.OnRefreshRequested += View_OnRefreshRequested;

      view.OnHistoryGoBackRequested += View_OnHistoryGoBackRequested;
      view.OnHistoryGoForwardRequested += View_OnHistoryGoForwardRequested;
      view.OnChangeSingleItemAvailableOfflineRequested += View_OnChangeSingleItemAvailableOfflineRequested;

      contextController.OnRefreshRequested += ContextController_OnRefreshRequested;

      multiOperations.OnCurrentOperationChanged += MultiOperations_OnChanged;

      view.OnClearSearchResultsRequested += View_OnClearSearchResultsRequested;
    }

    /// <summary>
    /// Removes every handler that Subscribe adds, including those on the context controller and the
    /// multi-operation controller; a handler added there but not removed here would keep reacting
    /// after Dispose.
    /// </summary>
    void Unsubscribe()
    {
      contextController.OnRefreshRequested -= ContextController_OnRefreshRequested;

      multiOperations.OnCurrentOperationChanged -= MultiOperations_OnChanged;

      view.OnClearSearchResultsRequested -= View_OnClearSearchResultsRequested;

      view.OnOpenTreeTraceItemRequested -= View_OnOpenTreeTraceItemRequested;
      view.OnBeginSearchRequested -= View_OnBeginSearchRequested;

      view.OnMultiSelectItemsRequested -= View_OnMultiSelectItemsRequested;
      view.OnApplyCurrentMultiOpRequested -= View_OnApplyCurrentMultiOpRequested;
      view.OnCancelCurrentMultiOpRequested -= View_OnCancelCurrentMultiOpRequested;
      view.OnExportMultiOpRequested -= View_OnExportMultiOpRequested;
      view.OnMAOMultiOpRequested -= View_OnMAOMultiOpRequested;
      view.OnToSheetMultiOpRequested -= View_OnToSheetMultiOpRequested;

      view.OnErrorActionRequested -= View_OnErrorActionRequested;

      view.OnOpenItemRequested -= View_OnOpenItemRequested;
      view.OnOpenAsDoc -= View_OnOpenAsDoc;
      view.OnOpenFileFolder -= View_OnOpenItemRequested;
      view.OnOpenItemWithSpecificRevisionRequested -= View_OnOpenItemWithSpecificRevisionRequested;
      view.OnRefreshRequested -= View_OnRefreshRequested;

      view.OnHistoryGoBackRequested -= View_OnHistoryGoBackRequested;
      view.OnHistoryGoForwardRequested -= View_OnHistoryGoForwardRequested;

      view.OnChangeSingleItemAvailableOfflineRequested -= View_OnChangeSingleItemAvailableOfflineRequested;
    }

    /// <summary>
    /// The null-conditional lets this run without a view. With an item selected, the gallery
    /// reopens with open data cloned with that item's id, so a refresh keeps the selection; with
    /// none, it reopens with the stored data unchanged.
    /// </summary>
    void Refresh()
    {
      var dataToOpen = this.openData;
      var selectedItem = view?.SelectedItem;
      if (selectedItem != null)
      {
        var selectedItemId = selectedItem.GetId().nn;
        dataToOpen = this.openData.CloneWithSelection(selectedItemId);
      }
      LSingleton<Gallery>.Instance.ShowMainGallery(dataToOpen);
    }

    void ContextController_OnRefreshRequested()
    {
      this.Refresh();
    }

    /// <summary>
    /// With nothing selected, the gallery reopens with the search cleared to null; with an item
    /// selected, that item opens through the parent opener.
    /// </summary>
    void View_OnClearSearchResultsRequested()
    {
      if (view.SelectedItem == null)
      {
        LSingleton<Gallery>.Instance.ShowMainGallery(openData.CloneWithSearch(null));
      }
      else
      {
        view.SelectedItem.OpenIn(parentOpener);
      }
    }

    void View_OnOpenTreeTraceItemRequested(CdeItem element)
    {
      // The opener is given the current selection before the element opens itself through it.
      ttElementsOpener.SetSelectedItem(view.SelectedItem);
      element.OpenIn(ttElementsOpener);
    }

    void View_OnBeginSearchRequested(SearchParams searchParams)
    {
      // Records a different statistic depending on whether the search includes subfolders.
      Statistics.AddStat(searchParams.includeSubfolders
        ? vim.StatActionType.MG_SEARCH_WITH_SUBFOLDERS
        : vim.StatActionType.MG_SEARCH);

      var newMode = openData.CloneWithSearch(searchParams);

      // NOTE: we need to open it again because we're changing the search results, which are part of OpenData
      LSingleton<Gallery>.Instance.ShowMainGallery(newMode);
    }

    private void View_OnRefreshRequested()
    {
      Refresh();
    }

    void View_OnHistoryGoForwardRequested()
    {
      navHistory.GoForward();
    }

    void View_OnHistoryGoBackRequested()
    {
      navHistory.GoBack();
    }

    /// <summary>
    /// Passes a default-constructed RevisionItemStruct, unlike the specific-revision handler, which
    /// builds one from the chosen revision.
    /// </summary>
    void View_OnOpenItemRequested(NN<IMainGalleryItemModel> item)
    {
      item.nn.OpenIn(itemsOpener, new RevisionItemStruct());
    }

    void View_OnOpenAsDoc(NN<IMainGalleryItemModel> item)
    {
      // The trailing true is the only difference from the plain open handler.
      item.nn.OpenIn(itemsOpener, new RevisionItemStruct(), true);
    }

    void View_OnOpenItemWithSpecificRevisionRequested(NN<IMainGalleryItemModel> item, NN<IRevisionItem> rev)
    {
      // Both Try results are packed into one RevisionItemStruct and passed to the item's OpenIn
      // together.
      var cdeFile = rev.nn.TryCreateCdeFile();
      ProjectRev evvirelRev = rev.nn.TryGetCorrespondingEvvirelRevision();
      var selectedRev = new RevisionItemStruct(evvirelRev, cdeFile);
      item.nn.OpenIn(itemsOpener, selectedRev);
    }

    void View_OnErrorActionRequested()
    {
      contextController.TryHandleErrorActionRequest();
    }

    /// <summary>
    /// Changes one item's offline availability at once, outside the multi-operation selection flow.
    /// The single-item set goes in the first MAOStateChanger slot when available is true and in the
    /// second when false, then the item's flags are marked dirty and only that item is redrawn.
    /// </summary>
    void View_OnChangeSingleItemAvailableOfflineRequested(IMainGalleryItemModel model, bool available)
    {
      var multiOpItem = model.Convert(multiOperationItemConverter);

      var itemAsSet = new HashSet<BaseMultiOperationItem> { multiOpItem };

      MAOStateChanger stateChanger;

      if (available)
      {
        stateChanger = new MAOStateChanger(itemAsSet, null, true);
      }
      else
      {
        stateChanger = new MAOStateChanger(null, itemAsSet, true);
      }

      stateChanger.Apply();

      model.SetItemFlagsDirty();

      view.RefreshSingleItemByData(model);
    }

    /// <summary>
    /// The context controller is only consulted while a view is set; the collected items always
    /// belong to the previous operation and are dropped.
    /// </summary>
    void MultiOperations_OnChanged()
    {
      if (view != null)
      {
        contextController.TryHandleMultiOperationChanges();
      }

      currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Clear();
    }

    /// <summary>
    /// Flags are marked dirty before the commit: if committing raises OnCurrentOperationChanged,
    /// that handler clears this set, so iterating afterwards could find it empty.
    /// </summary>
    void View_OnApplyCurrentMultiOpRequested()
    {
      foreach (var item in currentItemsWhichCDEFlagsWillBeAffectedByMultiop)
      {
        item.SetItemFlagsDirty();
      }

      multiOperations.TryCommitCurrentOperation();
    }

    void View_OnCancelCurrentMultiOpRequested()
    {
      multiOperations.TryAbortCurrentOperation();
    }

    /// <summary>
    /// Selection changes are ORed together so the context controller updates once per batch. For
    /// example, with three items of which two actually change, there is one
    /// TryHandleMultiOperationChanges call, and if the operation affects CDE flags, both changed
    /// items are recorded.
    /// </summary>
    void View_OnMultiSelectItemsRequested(List<IMainGalleryItemModel> items, bool needsToBeSelected)
    {
      bool somethingChanged = false;
      foreach (var item in items)
      {
        var mulitOperationsItem = item.Convert(multiOperationItemConverter);
        bool changed = multiOperations.TrySetItemSelection(mulitOperationsItem, needsToBeSelected);
        somethingChanged |= changed;

        if (changed && multiOperations.CurrentOperationAffectsCDEItemFlags)
        {
          currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Add(item);
        }
      }

      if (somethingChanged)
      {
        contextController.TryHandleMultiOperationChanges();
      }
    }

    void View_OnToSheetMultiOpRequested()
    {
      // The operation is started with a statistic type marking it as coming from a selection in
      // the main gallery.
      multiOperations.StartToSheet2DOperation(vim.StatActionType.MG_TO_2D_SHEET_FROM_SELECTION);
    }

    void View_OnMAOMultiOpRequested()
    {
      multiOperations.StartMAOOperation();
    }

    void View_OnExportMultiOpRequested()
    {
      multiOperations.StartExportOperation();
    }

    /// <summary>
    /// The view is detached from the context controller and hidden before the handlers are removed,
    /// and the field is nulled last.
    /// </summary>
    public void Dispose()
    {
      this.currentItemsWhichCDEFlagsWillBeAffectedByMultiop.Clear();
      this.contextController.SetView(null);
      this.view.Hide();
      Unsubscribe();
      this.view = null;
    }
  }
}
