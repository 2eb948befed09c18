/*
 * Lets the user pick search sets inside a filter dropdown. It keeps the list of available sets and
 * the chosen sets as SetRef values, and pushes both into the picker view whenever one is spawned.
 * Changes the user makes in the view are turned back into SetRef values through
 * Marker.api.SearchSets.GetSetRef. An empty selection is stored as null. Input and logging are
 * passed straight to the view.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using vim;

namespace ClashDetection
{
    using Marker = vim.Marker;
    public class SearchSetFilterCustomViewPresenter : IFilterCustomViewPresenter, input2.IToggleConsumer, input2.IConsumer
    {
        public SearchSetFilterCustomViewPresenter(SearchSetPickerComponent.SearchSetPickerComponentController prefab)
        {
            this.prefab = prefab;
        }


        /// <summary>
        /// Returns the stored list itself, which is null when nothing is selected.
        /// </summary>
        public List<SetRef> GetCurrentSelection()
        {
            return selectedSets;
        }


        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);

            // The first refresh runs before the handler is attached, so any selection event the
            // view raises while being filled does not reach View_OnSelectionChanged.
            RefreshView(refreshAllData: true);

            view.OnSelectionChanged += View_OnSelectionChanged;
        }


        public void RefreshAvailableSets(List<MarkerSearchSet> mssList)
        {
            availableSets = mssList;
            RefreshView(refreshAllData: true);
        }


        public void RefreshSelection(List<SetRef> setRefs)
        {
            selectedSets = setRefs;
            // Only the selection is reapplied. The available sets already in the view are not sent
            // again.
            RefreshView(refreshAllData: false);
        }


        public void RefreshLocale()
        {
        }


        public void SetListActive(bool value)
        {
            if (view != null)
            {
                view.SetIsActive(value);
                if (value)
                {
                    // The list is marked dirty only when it is switched on, so it is rebuilt when
                    // it becomes visible.
                    view.SetListDirty();
                }
            }
        }


        public void ReleaseView()
        {
            if (view != null)
            {
                view.OnSelectionChanged -= View_OnSelectionChanged;
                view.Clear();
                view.Recycle();

                view = null;
            }
        }


        public void TryFocusSearch()
        {
            view?.TryFocusSearch();
        }


        public void ClearSearch()
        {
            view?.ClearSearch();
        }

        #region *** LOGIC ***

        private SearchSetPickerComponent.SearchSetPickerComponentController prefab;
        private SearchSetPickerComponent.SearchSetPickerComponentController view;

        private List<MarkerSearchSet> availableSets;
        private List<SetRef> selectedSets;


        private void View_OnSelectionChanged()
        {
            List<MarkerSearchSet> selection = view.GetSelectedSets();

            // A null or empty view selection clears the stored selection to null rather than to an
            // empty list. RefreshView treats both the same way.
            if (selection == null || selection.Count == 0)
            {
                selectedSets = null;
            }
            else
            {
                selectedSets = new List<SetRef>();

                foreach (MarkerSearchSet set in selection)
                {
                    SetRef setRef = Marker.api.SearchSets.GetSetRef(set);
                    selectedSets.Add(setRef);
                }
            }
        }



        /// <summary>
        /// Does nothing without a view; the values stay stored and are applied by the next
        /// CreateView. A selection-only refresh keeps the view's list and either clears or sets the
        /// selection.
        /// </summary>
        private void RefreshView(bool refreshAllData)
        {
            if (view != null)
            {
                if (refreshAllData)
                {
                    view.Refresh(availableSets);
                }

                if (selectedSets == null || selectedSets.Count == 0)
                {
                    view.ClearSelection();
                }
                else
                {
                    view.SelectSearchSets(selectedSets);
                }
            }
        }

        #endregion

        #region hotkeys
        public bool IsActive => view != null;


        #region <<IConsumer>>

        /// <summary>
        /// Unlike Fill, this does not check for a view. IsActive is true only while one exists.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            view.Consume(inputData);
        }


        public void Fill(input2.Input2Log log)
        {
            view?.Fill(log);
        }


        #endregion

        #endregion
    }
}
