/*
 * Drives the custom-viewport list shown by the ViewportListView singleton. Each CustomViewport is
 * wrapped in a presenter. The controller tracks selection from clicks, Ctrl and Shift
 * multi-select, arrow keys and Ctrl+A. It enables toolbar buttons according to edit rights and the
 * number of selected items. Add, remove, calibrate, apply and close requests are raised as events
 * carrying the selected CustomViewport objects, and the owner acts on them. Rename is the only
 * edit made here, followed by a save request. The presenters list is shared with the view's list
 * builder, so changes to it must be followed by SetDirty.
 */
namespace Measurements2D
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using input2;
    using aux;
    using ui6;
    
    public class ViewportListController : IToggleConsumer
    {
        public event System.Action OnCreateNewViewportRequested;           
        public event System.Action OnCloseButtonClicked;
        public event System.Action<CustomViewport, bool> OnViewportChangeIsSelected;
        /// <summary>
        /// Each of these events receives a newly built list of the currently selected viewports.
        /// The list is never empty.
        /// </summary>
        public event System.Action<List<CustomViewport>> OnCalibrateSelectedPresentersRequested;
        public event System.Action<List<CustomViewport>> OnApplyToWithSelectedPresentersRequested;
        public event System.Action<List<CustomViewport>> OnRemoveCustomViewportsRequested;
        public event System.Action OnSaveCustomViewportsRequested;

        /// <summary>
        /// Anchor for Shift range selection and arrow-key navigation. It is set by plain clicks,
        /// Ctrl clicks and arrow keys. Shift clicks and checkbox toggles do not move it.
        /// </summary>
        private CustomViewportPresenter pivot;

        private ViewportListView view => Singleton<ViewportListView>.Instance;

        /// <summary>
        /// This same instance is handed to the list builder in the constructor, so the list is
        /// changed in place and never replaced.
        /// </summary>
        List<CustomViewportPresenter> presenters = new List<CustomViewportPresenter>(); 
            
        private PropsHelper.InputWindow.Connector inputWindowConnector;

        private bool hasRightsToEditSheet;
        /// <summary>
        /// Cached count of selected presenters, updated only in OnSelectionChangedHandler and read
        /// by RefreshToolbar.
        /// </summary>
        private int selectedCount;

        /// <summary>
        /// Visibility is derived from the canvas, which SetIsVisible switches.
        /// </summary>
        public bool IsActive => view.Canvas.enabled;

        private List<TriggerData> triggers;
        private UpDownArrowsConsumer verticalArrowConsumer;

        public ViewportListController()
        {
            InitHotkeys();

            view.ButtonAddNew.onClick.AddListener (()=> 
            {
                OnCreateNewViewportRequested?.Invoke();
            });

            view.ButtonClose.onClick.AddListener (()=> 
            { 
                OnCloseButtonClicked?.Invoke();
            });
            
            view.ButtonRename.onClick.AddListener(ButtonRenameClickHandler);
            view.ButtonRemove.onClick.AddListener(ButtonRemoveClickHandler);
            view.ButtonSetScale.onClick.AddListener(ButtonSetScaleClickHandler);
            view.ButtonApplyTo.onClick.AddListener(ButtonApplyToClickHandler);
            // A click on empty list space deselects everything and refreshes the toolbar.
            view.ClickNowhereArea.onClick.AddListener(() => 
            {
                ClearSelection(true);
            });

            inputWindowConnector = new PropsHelper.InputWindow.Connector("Viewport list");
            // The builder reads the live presenters list, which is why later rebuilds only call
            // SetDirty.
            view.ListBuilder.LinkList(new ElementsHolderCustom<CustomViewportPresenter>(presenters));
        }

        public void Refresh(List<CustomViewport> viewports)
        {            
            // Old presenters are released before the list is emptied and refilled.
            presenters.ForEach(p => p.Release());
            presenters.Clear();

            // Clearing the now-empty list resets selectedCount to 0 and refreshes the toolbar.
            ClearSelection(true);
                        
            viewports.ForEach(p =>
            { 
                var presenter = CreateCustomViewportPresenter(p);

                // The whole-page viewport is moved to the top, and the others keep their incoming
                // order. If more than one is whole-page, the last one inserted ends up first.
                if (p.IsWholePage)
                {
                    presenters.Insert(0, presenter);
                    return;
                }

                presenters.Add(presenter);
            });
            
            view.ListBuilder.SetDirty();            
        }

        public void SetListBuilderDirty() 
        {
            view.ListBuilder.SetDirty();
        }

        public CustomViewportPresenter CreateCustomViewportPresenter(CustomViewport data)
        {
            var presenter = new CustomViewportPresenter(view.ViewportElementPrefab, data);

            // Each handler captures its own presenter, so one shared handler can tell which row
            // raised the event.
            presenter.OnClick += () => Presenter_ClickHandler(presenter);
            presenter.OnToggleClick += () => Presenter_ToggleClickHandler(presenter);
            presenter.OnIsSelectedChanged += () => Presenter_OnChangeIsSelectedHandler(presenter);

            return presenter;
        }

        private void Presenter_OnChangeIsSelectedHandler(CustomViewportPresenter presenter)
        {
            OnViewportChangeIsSelected?.Invoke(presenter.ViewportData, presenter.IsSelected);
        }

        public void SetHasRightsToEditSheet(bool value)
        {
            hasRightsToEditSheet = value;
            // The toolbar depends on these rights, so it is refreshed immediately.
            RefreshToolbar();
        }

        public bool HasWholePageViewport() 
        {
            foreach (var p in presenters)
            {
                if (p.ViewportData.IsWholePage)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetIsVisible(bool value)
        {
            view.Canvas.enabled = value;
            // The list builder is switched together with the canvas.
            view.ListBuilder.IsActive = value;
        }

        private void Presenter_ClickHandler(CustomViewportPresenter presenter)
        {
            bool isShiftPressed = InputHelper.IsAnyShiftPressed;
            bool isControlPressed = InputHelper.IsAnyControlPressed;

            // Shift selects the range from the pivot to the clicked row. Without Ctrl the range
            // replaces the current selection; with Ctrl it is added to it. Rows in the range are
            // set to selected, not toggled, and the pivot stays where it was.
            if (isShiftPressed)
            {
                if (!isControlPressed)
                {
                    ClearSelection(false);
                }

                int pivotIndex = -1, targetIndex = -1;
                GetTargetAndPivotIndex(presenter, out targetIndex, out pivotIndex);

                // A pivot that is missing or not found gives -1, which is treated as 0, so the
                // range then starts at the top. For example, pivot 5 and a click on row 2 select
                // rows 2 to 5.
                pivotIndex = Mathf.Max(0, pivotIndex);
                targetIndex = Mathf.Max(0, targetIndex);

                int minIndex = Mathf.Min(pivotIndex, targetIndex);
                int maxIndex = Mathf.Max(pivotIndex, targetIndex);

                for (int i = minIndex; i <= maxIndex; i++)
                {
                    ToggleIsSelected(presenters[i], false, true);
                }

                // Only one selection-change notification is sent for the whole range.
                OnSelectionChangedHandler();

                return;
            }
            else if (!isControlPressed)
            {
                // A plain click clears the other rows. A Ctrl click keeps them.
                ClearSelection(false);
            }

            // After a plain click's clear the row is unselected, so the toggle selects it. With
            // Ctrl the row flips its current state.
            ToggleIsSelected(presenter, true);            
            pivot = presenter;
        }

        /// <summary>
        /// A single pass compares references and stops as soon as both rows are found. Either index
        /// stays -1 if its presenter is not in the list.
        /// </summary>
        private void GetTargetAndPivotIndex(CustomViewportPresenter target, out int targetIndex, out int pivotIndex)
        {
            pivotIndex = -1;
            targetIndex = -1;

            for (int i = 0; i < presenters.Count; i++)
            {
                var p = presenters[i];

                if (p == target)
                {
                    targetIndex = i;
                }

                if (p == pivot)
                {
                    pivotIndex = i;
                }

                if (pivotIndex >= 0 && targetIndex >= 0)
                {
                    break;
                }
            }
        }

        private void ClearSelection(bool callOnChangeSelection)
        {
            presenters.ForEach(p => p.SetIsSelected(false));

            // Callers that go on to change the selection pass false, so only one toolbar refresh
            // happens at the end.
            if (callOnChangeSelection)
            {
                OnSelectionChangedHandler();
            }
        }

        private void Presenter_ToggleClickHandler (CustomViewportPresenter presenter)
        {
            // A checkbox toggle flips only this row. It does not clear other rows or move the
            // pivot.
            ToggleIsSelected(presenter, true);
        }

        private void ToggleIsSelected(CustomViewportPresenter presenter, bool callOnChangeSelection) 
        {
            ToggleIsSelected(presenter, callOnChangeSelection, !presenter.IsSelected);
        }

        private void ToggleIsSelected(CustomViewportPresenter presenter, bool callOnChangeSelection, bool isSelected)
        {
            presenter.SetIsSelected(isSelected);

             if (callOnChangeSelection)
            {
                OnSelectionChangedHandler();
            }
        }

        private void OnSelectionChangedHandler ()
        {
            // The selection is recounted from scratch each time instead of being adjusted step by
            // step.
            selectedCount = presenters.FindAll(p => p.IsSelected).Count;
            
            RefreshToolbar();
        }

        private void RefreshToolbar() 
        {
            view.ButtonAddNew.interactable = hasRightsToEditSheet;
            // Rename needs exactly one selected row. Remove, scale and apply need at least one.
            // Every button requires edit rights.
            view.ButtonRename.interactable = hasRightsToEditSheet && selectedCount == 1;

            bool isSelection = hasRightsToEditSheet && selectedCount > 0;
            view.ButtonRemove.interactable = isSelection;
            view.ButtonSetScale.interactable = isSelection;
            view.ButtonApplyTo.interactable = isSelection;
        }

        private List<CustomViewport> GetSelectedViewports()
        {
            var list = new List<CustomViewport>();

            presenters.ForEach(p => 
            {
                if (p.IsSelected)
                {
                    list.Add(p.ViewportData);
                }
            });

            return list;
        }

        private void ButtonApplyToClickHandler ()
        {
            // An empty selection raises no event.
            var list = GetSelectedViewports();

            if (list.Count > 0)
            {
                OnApplyToWithSelectedPresentersRequested?.Invoke(list);
            }
        }

        private void ButtonSetScaleClickHandler()
        {
            var list = GetSelectedViewports();

            if (list.Count > 0)
            {
                OnCalibrateSelectedPresentersRequested?.Invoke(list);
            }
        }

        private void ButtonRemoveClickHandler ()
        {
            RemoveSelectedViewports();
        }

        private void RemoveSelectedViewports()
        {
            // The selection is read inside the confirmation callback, so it reflects the state at
            // the moment the user confirms.
            MessageBoxPopup.Instance.ShowConfirmation(UserText.DeleteSelectedItemsMessage, (value) =>
            {
                if (value)
                {
                    //remove
                    List<CustomViewport> toRemoveDataList = new List<CustomViewport>();

                    presenters.ForEach(p =>
                    {
                        if (p.IsSelected)
                        {
                            toRemoveDataList.Add(p.ViewportData);
                        }
                    });
                    
                    if (toRemoveDataList.Count > 0)
                    {
                        OnRemoveCustomViewportsRequested?.Invoke(toRemoveDataList);
                    }
                }
            });
        }

        private void ButtonRenameClickHandler()
        {            
            // Only the first selected row is renamed. The Rename button is enabled only when
            // exactly one row is selected.
            var existsSelected = presenters.Find(p => p.IsSelected);

            if (existsSelected != null)
            {
                PropsHelper.InputWindow.Instance.Show(
                    inputWindowConnector,
                    UserText.Measurements_CustomViewport_RenameCustomViewport,
                    "",
                    UserText.Measurements_CustomViewport_EnterNameOfTheViewport,
                    null, 
                    (name) => 
                    {
                        // The new name is set on the presenter, and saving is left to the owner
                        // through OnSaveCustomViewportsRequested.
                        existsSelected.SetName(name);
                        OnSaveCustomViewportsRequested?.Invoke();
                    }, 
                    null, 
                    existsSelected.ViewportData.Name
                );
            }
        }

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>();
                        
            // Ctrl+A is bound with the left Control key.
            triggers.Add(new TriggerData(
                "SelectAll",
                SelectAllViewports,
                new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)));
            // The Delete key goes through the Remove button's interactable state, so it follows
            // the same rights and selection rules as the button.
            triggers.Add(new TriggerData("Remove selected", KeyDeleteHandler, KeyCode.Delete));

            verticalArrowConsumer = new UpDownArrowsConsumer();
            verticalArrowConsumer.HandleArrow += VerticalArrowsHandler;
        }
        
        void VerticalArrowsHandler(bool isDown, IReusableData inputData)
        {
            if (presenters != null && presenters.Count > 0)
            {                
                // Without a pivot the index starts at -1, so Down selects row 0 and Up is clamped
                // to 0. For example, with the pivot at 3 of 5 rows, Down moves to 4 and a second
                // Down stays at 4.
                int index = -1;
                if (pivot != null)
                {
                    index = presenters.IndexOf(pivot);
                }

                index += isDown ? 1 : -1;
                index = Mathf.Clamp(index, 0, presenters.Count - 1);
                
                // Arrow keys always leave exactly one row selected, move the pivot to it, and
                // scroll the list to show it.
                ClearSelection(false);
                ToggleIsSelected(presenters[index], true, true);

                pivot = presenters[index];

                view.ListBuilder.FocusOnElem(pivot, 0);
            }
        }

        private void KeyDeleteHandler()
        {
            if (view.ButtonRemove.interactable)
            {
                RemoveSelectedViewports();
            }
        }
        
        void SelectAllViewports()
        {
            if (presenters != null)
            {
                // Every row is set to selected rather than toggled, followed by a single change
                // notification.
                presenters.ForEach(p => ToggleIsSelected(p, false, true));
                OnSelectionChangedHandler();
            }
        }
        
        public void Consume(IReusableData inputData)
        {
            // Every input goes to both the hotkey triggers and the arrow-key consumer.
            Strategy.Consume(inputData, triggers);
            verticalArrowConsumer.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Viewport List Controller");
            
            // The trigger list and the arrow consumer are logged in the same order in which
            // Consume feeds them.
            TriggerData.Fill(log, triggers, true);
            verticalArrowConsumer.Fill(log);
        }
    }
}
