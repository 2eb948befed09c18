/*
 * Connects a comparer to the table header view. It tells the view which columns to show, which
 * sort is active and how the multi-operation button should look, and it turns header clicks into
 * comparer changes. The view can be set, swapped or cleared at any time, and data set earlier is
 * applied when a view arrives. Owners listen to OnSortingToggled to re-sort their rows, because
 * this class only changes the comparer.
 */
namespace cde.maingallery
{
    using System;
    using cde.multioperations;

    public class TableHeaderPresenter
    {
        #region EVENTS

        public event Action OnMultiOpSelectionStateClick;
        /// <summary>
        /// Raised after the comparer and the header icons have been updated.
        /// </summary>
        public event Action OnSortingToggled;

        #endregion EVENTS


        #region FIELDS

        private PropTypeFlags supportedPropTypes;
        /// <summary>
        /// The comparer whose SortingProp and IsAscending are toggled here and shown in the header.
        /// </summary>
        private IMainGalleryItemComparer comparer;

        private MultiOperationType multiOperationType;
        private MultiSelectItemCount multiSelectItemCount;

        private MainGalleryTableHeader view;

        #endregion FIELDS


        #region INIT

        public TableHeaderPresenter(PropTypeFlags supportedPropTypes, IMainGalleryItemComparer comparer)
        {
            this.supportedPropTypes = supportedPropTypes;
            this.comparer = comparer;
        }

        public void SetMultiOperationData(MultiOperationType type, MultiSelectItemCount count)
        {
            multiOperationType = type;
            multiSelectItemCount = count;

            // With no view yet, the data is only stored; SetView applies it later.
            if (view != null)
            {
                RefreshMultiOperationView();
            }
        }

        #endregion INIT


        #region API

        public void SetView(MainGalleryTableHeader view)
        {
            if (this.view != null)
            {
                // Detaches from the previous view so that its clicks no longer reach this
                // presenter.
                Unsubscribe();
            }

            this.view = view;
            if(this.view != null)
            {
                // Columns must be built before the sorting view is refreshed, because the header
                // can only mark columns it already holds.
                view.RefreshPropertyTypes(supportedPropTypes);
                view.RefreshSortingView(comparer.SortingProp, comparer.IsAscending);
                RefreshMultiOperationView();

                // Subscribes only for a non-null view, so passing null leaves the presenter
                // detached.
                Subscribe();
            }
        }

        private void Subscribe()
        {
            view.OnToggleSortingRequested += View_OnToggleSortingRequested;
            view.OnMultiOpSelectionStateButtonClick += View_OnMultiOpSelectionStateButtonClick;
        }

        private void Unsubscribe()
        {
            view.OnToggleSortingRequested -= View_OnToggleSortingRequested;
            view.OnMultiOpSelectionStateButtonClick -= View_OnMultiOpSelectionStateButtonClick;
        }

        private void View_OnToggleSortingRequested(PropTypeFlags singleFlag)
        {
            // Toggling the current column flips its direction; a different column starts with its
            // default direction.
            comparer.ToggleSorting(singleFlag);
            view.RefreshSortingView(comparer.SortingProp, comparer.IsAscending);
            OnSortingToggled?.Invoke();
        }

        private void View_OnMultiOpSelectionStateButtonClick()
        {
            OnMultiOpSelectionStateClick?.Invoke();
        }

        #endregion API


        #region Helper method(s)

        private void RefreshMultiOperationView()
        {
            var multiSelectableItemsCount = multiSelectItemCount.selectable;
            var multiInteractableItemsCount = multiSelectItemCount.interactable;
            var multiSelectedItemsCount = multiSelectItemCount.selected;

            var show = multiOperationType != MultiOperationType.None;

            // MAO selects different visual states in the all-selected branches.
            var isMAO = multiOperationType == MultiOperationType.MAO;

            // The button accepts input only when at least one item is interactable.
            var interactable = multiInteractableItemsCount > 0;

            int state;

            // Branch order matters, because each branch assumes the earlier ones failed. With 5
            // selectable items: 0 selected gives UNCHECKED; 5 selected with 0 interactable gives
            // an immutable state; 5 selected otherwise gives CHECKED, or CHECKING for MAO; 2
            // selected gives CHECKING_TO_CHECKED.
            if (multiSelectableItemsCount == 0)
            { // Nothing is selectable
                state = UiMultiOpState.DISABLED;
            }
            else if (multiSelectableItemsCount > 0 && multiSelectedItemsCount == 0)
            { // There is something which we can select, yet nothing is selected - this should be the standard situation
                state = UiMultiOpState.UNCHECKED;
            }
            else if (multiInteractableItemsCount == 0 && multiSelectedItemsCount == multiSelectableItemsCount)
            { // Nothing is interactable, but everything is selected (cool-down) - eg. after MAO execution
                state = isMAO ? UiMultiOpState.UNCHECKED_TO_CHECKED_IMMUTABLE : UiMultiOpState.CHECKED_IMMUTABLE;
            }

            else if (multiSelectedItemsCount == multiSelectableItemsCount)
            { // In general: We didn't hit a mix, so we have to be in the Check state
                state = isMAO ? UiMultiOpState.CHECKING : UiMultiOpState.CHECKED;
            }
            else
            {
                state = UiMultiOpState.CHECKING_TO_CHECKED;
            }

            // The button is hidden when the operation type is None, although the state is still
            // computed and passed on.
            view.RefreshMultiOpState(active: show,
                                     interactable: interactable,
                                     visualState: state);
        }

        #endregion Helper method(s)
    }
}
