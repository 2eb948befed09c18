/*
 * Keeps the selection count, the filter-active flag and the auto-update flag, and renders them in
 * a SelectionFilterCustomView when one is spawned. Each setter stores its value and re-renders, so
 * values set before CreateView are shown when the view appears. The view's three button events are
 * passed on as this presenter's own events.
 */
using System;
using ui6;

namespace ClashDetection
{
    public class SelectionFilterCustomViewPresenter : IFilterCustomViewPresenter
    {
        public event Action OnUpdateSelectionClick;
        public event Action OnClearSelectionClick;
        public event Action OnToggleAutoUpdateModeClicked;

        public SelectionFilterCustomViewPresenter(SelectionFilterCustomView prefab)
        {
            this.prefab = prefab;
        }


        public void CreateView(CustomFilterDropdown dropdown)
        {
            view = dropdown.SpawnCustomView(prefab);

            // Handlers are attached before the first render, and ReleaseView removes them before
            // recycling, so a recycled view keeps no link to this presenter.
            Subcsribe();

            RefreshView();
        }


        public void Refresh(int selectionCount)
        {
            this.selectionCount = selectionCount;

            RefreshView();
        }

        
        public void RefreshIsAutoUpdateMode(bool isAutoUpdateMode)
        {
            this.isAutoUpdateMode = isAutoUpdateMode;

            RefreshView();
        }


        public void RefreshIsFilterActive(bool isFilterActive)
        {
            this.isFilterActive = isFilterActive;

            RefreshView();
        }
        
        
        /// <summary>
        /// Labels are read from UserText during each render, so re-rendering is enough to apply a
        /// new language.
        /// </summary>
        public void RefreshLocale()
        {
            RefreshView();
        }


        public void ReleaseView()
        {
            if (view != null)
            {
                Unsubscribe();

                view.Recycle();
                view = null;
            }
        }

        #region *** LOGIC ***

        private SelectionFilterCustomView prefab;
        private SelectionFilterCustomView view;

        private int selectionCount;
        private bool isFilterActive;
        private bool isAutoUpdateMode;


        private void Subcsribe()
        {
            view.OnUpdateSelectionClick += View_OnUpdateSelectionClick;
            view.OnClearSelectionClick += View_OnClearSelectionClick;
            view.OnToggleAutoUpdateClick += View_OnToggleAutoUpdateClick;
        }


        private void Unsubscribe()
        {
            view.OnUpdateSelectionClick -= View_OnUpdateSelectionClick;
            view.OnClearSelectionClick -= View_OnClearSelectionClick;
            view.OnToggleAutoUpdateClick -= View_OnToggleAutoUpdateClick;
        }


        /// <summary>
        /// Every state change goes through here. Without a view it does nothing, and the cached
        /// values wait for CreateView.
        /// </summary>
        private void RefreshView()
        {
            if (view != null)
            {
                view.Refresh(isFilterActive, selectionCount, isAutoUpdateMode);
            }
        }

        #endregion

        #region EVENT HANDLERS

        private void View_OnUpdateSelectionClick()
        {
            OnUpdateSelectionClick?.Invoke();
        }

        private void View_OnClearSelectionClick()
        {
            OnClearSelectionClick?.Invoke();
        }

        private void View_OnToggleAutoUpdateClick()
        {
            OnToggleAutoUpdateModeClicked?.Invoke();
        }

        #endregion
    }
}
