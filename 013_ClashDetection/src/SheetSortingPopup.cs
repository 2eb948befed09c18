/*
 * Runs a popup for editing an ordered list of sort conditions. Open stores a callback and turns
 * each incoming condition into a SheetSortingRulePresenter in sortingRules, which the list builder
 * draws through elementsHolder. Rules are added from the parameter dropdown, removed with each
 * row's button, and reordered through drag gestures that the popup handles as its own gesture
 * handler. OK hands the callback the conditions in their current list order, and Cancel hands it a
 * result marked isCancel. In both cases the callback field is cleared and every presenter is
 * released before the callback runs.
 */
using aux;
using static DocumentsGallery;
using input2;
using SelInspector;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using ClashDetection.GroupingPopupComponents;
using ui6;
using info;

public class SheetSortingPopup : PopupBase, IGestureHandler
{
    [SerializeField] private GestureSystem gestureSystem;

    [SerializeField] private SheetSortingPopupView view;

    /// <summary>
    /// Starts as true and is not assigned anywhere else in this class; it gates hover and drag
    /// handling and adds the fallback height to the list's top offset.
    /// </summary>
    [NonSerialized] private bool isEditMode = true;

    private ScrollOnBorder scrollOnBorderComponent;

    private bool isActive;

    /// <summary>
    /// True only when the current drag began on a row's drag area; Drag and FinishDrag ignore the
    /// drag otherwise.
    /// </summary>
    private bool dragStartHandled;

    /// <summary>
    /// Index of the row being dragged, -1 when none.
    /// </summary>
    private int draggedElementIndex;
    /// <summary>
    /// Insertion index measured in the list before the dragged row is removed; -1 when the pointer
    /// is over no row.
    /// </summary>
    private int onDragHandlerIndex;

    /// <summary>
    /// Wraps the same sortingRules list, so any change to that list followed by SetDirty is picked
    /// up by the list builder.
    /// </summary>
    private ElementsHolderCustom<SheetSortingRulePresenter> elementsHolder;

    private Action<SortingResult> callback;

    private List<SheetSortingRulePresenter> sortingRules = new List<SheetSortingRulePresenter>();

    private SheetParameterSinglePickerPresenter dropdownController = new SheetParameterSinglePickerPresenter();

    public static SheetSortingPopup Instance => Singleton<SheetSortingPopup>.Instance;

    protected override PopupBaseView baseView => view;

    protected override void Awake()
    {
        gestureSystem.Refresh(new List<IGestureHandler> { this });
        base.Awake();

        elementsHolder = new ElementsHolderCustom<SheetSortingRulePresenter>(sortingRules);
        view.ListBuilder.LinkList(elementsHolder);

        // With edit mode on, Top = 32 + 32 = 64.
        view.ListBuilder.Top = SheetSortingPopupView.addSortButtonHeight + (isEditMode ? SheetSortingPopupView.addFallbackSortingHeight : 0);
        scrollOnBorderComponent = new ScrollOnBorder(view.ScrollRect, view.ScrollRect.viewport, 0.1f, false, true);
        view.addNewSortButton.OnClick.AddListener(DropdownButtonClickHandler);

        dropdownController.SetView(view.dropdown, view.dropdownItemPrefab);

        dropdownController.OnItemClicked += EditPresenter_OnItemClicked;
        view.dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
    }

    /// <summary>
    /// The callback is stored before anything else; the dropdown selection is cleared so that no
    /// parameter appears already picked.
    /// </summary>
    public void Open(List<string> avaliableProperties, List<SortingCondition> currentConditions, Action<SortingResult> callback)
    {
        this.callback = callback;
        SetIsActive(true);
        FillWithSortingData(currentConditions);
        dropdownController.RefreshItems(avaliableProperties);
        dropdownController.RefreshSelection(null);

    }

    private void FillWithSortingData(List<SortingCondition> items)
    {
        // A null list opens the popup with no rules.
        if (items != null)
        {
            foreach (var item in items)
            {
                SpawnSortItemAsSortingRule(item);
            }
        }
    }

    protected override void SetIsActive(bool value)
    {
        base.SetIsActive(value);
        gestureSystem.SetActive(value);
        view.ListBuilder.IsActive = value;
        isActive = value;

        // Deactivating returns each row view to its pool and empties the list, so the next Open
        // starts from scratch.
        if (!value)
        {
            sortingRules.ForEach(p => p.Release());
            sortingRules.Clear();
        }
    }

    protected override void OnCloseWithOkHandler()
    {
        CloseWithResult(GetResult());
    }

    protected override void OnCloseWithCancelHandler()
    {
        CloseWithResult(new SortingResult { isCancel = true });
    }

    private void CloseWithResult(SortingResult result)
    {
        // The field is cleared and the rows released before the callback runs, so a callback that
        // calls Open again keeps its new callback and starts with a fresh list.
        Action<SortingResult> callback = this.callback;
        this.callback = null;
        SetIsActive(false);
        callback?.Invoke(result);
    }

    /// <summary>
    /// Reads Rule from each presenter in list order, so reordering by drag changes the order of the
    /// returned conditions.
    /// </summary>
    private SortingResult GetResult()
    {
        SortingResult result = new SortingResult { isCancel = false };

        List<SortingCondition> resultGroupItems = new List<SortingCondition>();

        for (int i = 0; i < sortingRules.Count; i++)
        {
            var rule = sortingRules[i].Rule;
            resultGroupItems.Add(rule);
        }

        result.conditions = resultGroupItems;
        return result;
    }

    /// <summary>
    /// Releases the row's view first, then drops the presenter and marks the list for redraw.
    /// </summary>
    private void OnRemovePresenterButtonClickHandler(SheetSortingRulePresenter presenter)
    {
        presenter.Release();
        sortingRules.Remove(presenter);
        view.ListBuilder.SetDirty();
    }

    private void DropdownButtonClickHandler()
    {
        if (!view.dropdown.Expanded)
        {
            view.dropdown.Expanded = true;
            // Positions the dropdown relative to the add button and, as the method name says,
            // prefers the space below it.
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(view.dropdown.RectTransform, view.addNewSortButton.transform as RectTransform);
        }
    }

    private void Dropdown_OnExpandedChanged()
    {
        // The add button shows state 1 while the dropdown is open and state 0 while it is closed.
        view.addNewSortButton.SetState(view.dropdown.Expanded ? 1 : 0);
    }

    private void EditPresenter_OnItemClicked(string parameter)
    {
        view.dropdown.Expanded = false;
        // A newly picked parameter is added at the end of the list as an ascending condition.
        SpawnSortPresenter(new SortingCondition(parameter, true));
    }

    private void SpawnSortItemAsSortingRule(SortingCondition item)
    {
        SpawnSortPresenter(item);
    }

    private SheetSortingRulePresenter SpawnSortPresenter(SortingCondition rule)
    {
        var presenter = new SheetSortingRulePresenter(rule, view.sortPresenterPrefab);
        presenter.OnButtonRemoveClicked += () => OnRemovePresenterButtonClickHandler(presenter);
        sortingRules.Add(presenter);
        view.ListBuilder.SetDirty();
        return presenter;
    }

    public override void Consume(IReusableData inputData)
    {
        // While the dropdown is open it receives the input first; the base popup then handles the
        // same input.
        if (dropdownController.IsActive)
        {
            dropdownController.Consume(inputData);
        }
        base.Consume(inputData);
    }

    protected override IGestureHandler GetGestureHandler()
    {
        return this;
    }

    /// <summary>
    /// Hover counts only over a row's drag area (IsHoverHandled tests that area), and Hover uses
    /// the result to show the drag cursor.
    /// </summary>
    bool HoverHandler(Vector2 mouse)
    {
        if (!isEditMode)
            return false;

        for (int i = 0; i < sortingRules.Count; i++)
        {
            if (sortingRules[i].IsHoverHandled(mouse))
                return true;
        }
        return false;
    }

    bool DragStartHandler(Vector2 mouse)
    {
        if (!isEditMode)
            return false;

        // Both indexes are reset, so a drag that never moves over a row leaves nothing to drop.
        draggedElementIndex = -1;

        onDragHandlerIndex = -1;
        for (int i = 0; i < sortingRules.Count; i++)
        {
            if (sortingRules[i].IsDragStartHandled(mouse))
            {
                draggedElementIndex = i;
                view.DragGhost.SetIsActive(true);
                view.DragGhost.SetPosition(UnityHelpers.AdoptUIToScreen(mouse));
                break;
            }
        }

        if (draggedElementIndex != -1)
        {
            // Ends any drag the scroll view has started, so the list does not scroll along with
            // the row being moved.
            view.ScrollRect.OnEndDrag(new PointerEventData(EventSystem.current));
        }

        return draggedElementIndex != -1;
    }

    /// <summary>
    /// The first row under the pointer shows a drop line and every other row clears its line. Above
    /// the row's threshold the row index is the target; below it the target is the next index. For
    /// example, the lower side of row 2 gives target 3. Dragging near the viewport edges scrolls
    /// the list.
    /// </summary>
    void DragHandler(Vector2 mouse)
    {
        view.DragGhost.SetPosition(UnityHelpers.AdoptUIToScreen(mouse));

        bool isDragHandled = false;
        onDragHandlerIndex = -1;

        for (int i = 0; i < sortingRules.Count; i++)
        {
            if (sortingRules[i].IsDragHandler(mouse) && !isDragHandled)
            {
                isDragHandled = true;
                onDragHandlerIndex = i;

                if (!IsMouseYHigherThanSortY(mouse, sortingRules[i]))
                {
                    sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.Bot);
                    onDragHandlerIndex = i + 1;
                }
                else
                {
                    sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.Top);
                }
            }
            else
            {
                sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.None);
            }
        }

        scrollOnBorderComponent.OnMouseHover(mouse);
    }

    void DragFinishHandler()
    {
        if (onDragHandlerIndex > -1)
        {
            var dragGroup = sortingRules[draggedElementIndex];
            sortingRules.RemoveAt(draggedElementIndex);

            // Removing the row shifts later rows up by one. For example, in [A,B,C,D], dragging A
            // below C gives target 3; after the removal the list is [B,C,D], the target becomes 2,
            // and the result is [B,C,A,D].
            if (onDragHandlerIndex > draggedElementIndex)
            {
                onDragHandlerIndex--;
            }

            sortingRules.Insert(onDragHandlerIndex, dragGroup);
            view.ListBuilder.SetDirty();
        }

        // Drop lines are cleared even when nothing moved.
        for (int i = 0; i < sortingRules.Count; i++)
        {
            sortingRules[i].SetDropPosition(SheetSortingRuleView.eDropPosition.None);
        }

        onDragHandlerIndex = -1;
        draggedElementIndex = -1;
        view.DragGhost.SetIsActive(false);
    }

    bool IsMouseYHigherThanSortY(Vector2 mouse, SheetSortingRulePresenter group)
    {
        return group.IsMouseYHigher(mouse);
    }

    /// <summary>
    /// Each of these gesture methods returns IsActive, so what the gesture system receives follows
    /// the popup's visibility, not the pointer position; BlockMouseDown always returns false.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Click(Vector2 mouse)
    {
        return IsActive;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return IsActive;
    }

    public bool Press(Vector2 mouse)
    {
        return IsActive;
    }

    public bool Hover(Vector2 mouse)
    {
        if (IsActive)
        {
            if (HoverHandler(mouse))
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eDRAG);
            }
            else
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            }
        }

        return IsActive;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        if (IsActive)
        {
            // The drag is only recorded while the popup is active; FinishDrag resets the flag
            // afterwards.
            dragStartHandled = DragStartHandler(mouseFrom);
        }

        return IsActive;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (dragStartHandled)
        {
            DragHandler(mouseFrom);
        }
    }

    public void FinishDrag()
    {
        if (dragStartHandled)
        {
            DragFinishHandler();
        }
        dragStartHandled = false;
    }

    public bool Wheel(Vector2 center, float value)
    {
        return IsActive;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return IsActive;
    }

    /// <summary>
    /// A cancel result leaves conditions at null.
    /// </summary>
    public struct SortingResult
    {
        public bool isCancel;
        public List<SortingCondition> conditions;
    }

    /// <summary>
    /// Dropdown content is the list of parameter names, compared by plain string equality; the
    /// clear-selection button and the bottom bar buttons are hidden.
    /// </summary>
    class SheetParameterSinglePickerPresenter : ListInfoSinglePickerPresenter<DropdownItemSimple, string, SheetParameterSelectablePresenter>
    {
        protected override SheetParameterSelectablePresenter CreatePresenterFor(string item)
        {
            return new SheetParameterSelectablePresenter(itemPrefab, item);
        }

        protected override bool IsSameData(string a, string b)
        {
            return a == b;
        }

        protected override void ConfigureView()
        {
            dropdown.SetClearSelectionButtonActive(false);
            dropdown.SetBottomBarButtonsActive(false, false, false);
        }

        protected override string NoMatchesLabel => UserText.NoMatchesFound;

        protected override string NoItemsLabel => UserText.GetLocalizedString("No sheet parameters found");
    }


    /// <summary>
    /// Dropdown row for one parameter name, which also serves as its caption.
    /// </summary>
    class SheetParameterSelectablePresenter : ListItemPresenter6<DropdownItemSimple, string>
    {
        public SheetParameterSelectablePresenter(DropdownItemSimple prefab, string data) : base(prefab, data, data)
        {
        }

        protected override string GetCaption()
        {
            return data;
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled);
            }
        }
    }
}
