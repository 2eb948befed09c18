/*
 * Drives a single-list dropdown of operations. Refresh rebuilds one presenter per OpData, sizes
 * the dropdown, hands the presenters to the GroupsListGeneric and then clears the selection. The
 * selected row is held by a ToggleHolder, and current exposes that row's data. A click or Enter
 * sets the selection, collapses the dropdown and raises OnUserSelectedItem, while TrySetSelection
 * changes the selection without raising it. Hover only moves the list's passive highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using input2;

using ui;
using ui.groups_list;

using ui6;


public class OperationPicker : MonoBehaviour, IInteractableConsumer, IToggleConsumer
{
    /// <summary>
    /// Row for one operation; groupId is empty so all rows share one group, and the caption is the
    /// operation's own caption.
    /// </summary>
    private class OpPresenter : SelectableToggleablePresenter<DropdownItemSimple, OpData>, IToggleablePresenterInGroup
    {
        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public event Action OnBeginHover;
        public event Action OnEndHover;

        public OpPresenter(OpData model, DropdownItemSimple prefab) : base(model, prefab, prefab.height)
        {
            groupId = string.Empty;
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(data.Caption, IsSelected, IsToggled);
            }
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();

            View.OnBeginHover += View_OnBeginHover;
            View.OnEndHover += View_OnEndHover;
        }

        protected override void UnsubscribeFromView()
        {
            base.UnsubscribeFromView();

            View.OnBeginHover -= View_OnBeginHover;
            View.OnEndHover -= View_OnEndHover;
        }

        private void View_OnBeginHover()
        {
            OnBeginHover?.Invoke();
        }

        private void View_OnEndHover()
        {
            OnEndHover?.Invoke();
        }

    }

    public event Action<OpData> OnUserSelectedItem;
    public event Action OnInteracted;

    /// <summary>
    /// Null when no row is toggled.
    /// </summary>
    public OpData current { get { return toggleHolder.current?.data; } }

    public bool IsActive { get { return dropdown.Expanded; } }

    [SerializeField]
    private PropertyConditionDropdown dropdown;

    [SerializeField]
    private DropdownItemSimple itemPrefab;

    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;

    /// <summary>
    /// Rebuilt by each Refresh; TrySetSelection searches it.
    /// </summary>
    private List<OpPresenter> presenters = new List<OpPresenter>();
    private GroupsListGeneric<OpPresenter> itemsList;
    private ToggleHolder<OpPresenter> toggleHolder = new ToggleHolder<OpPresenter>();
    private IToggleConsumer itemsListConsumer { get { return itemsList; } }

    //Public
    public void Collapse()
    {
        dropdown.Expanded = false;
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        dropdown.GetActiveGesturesBlockers(list);
    }

    public void SetInteractable(bool value)
    {
        dropdown.Interactable = value;
    }

    public void Refresh(List<OpData> operations)
    {
        // Old presenters are dropped, and each new one gets click and hover handlers that capture
        // its own row.
        presenters.Clear();
        foreach (var operation in operations)
        {
            OpPresenter presenter = new OpPresenter(operation, itemPrefab);
            presenter.OnClick += () => HandleItemClick(presenter);
            presenter.OnBeginHover += () => HandleItemBeginHover(presenter);
            presenter.OnEndHover += () => HandleItemEndHover(presenter);

            presenters.Add(presenter);
        }

        TryRefreshItems();
        
        // Every refresh ends with no selection, so a caller that wants one must reselect
        // afterwards.
        SetSelection(null);
    }

    public void TrySetSelection(OpData data)
    {
        // Matches with ==; when nothing matches, the presenter is null and the selection is
        // cleared.
        var presenter = presenters.FirstOrDefault(x => x.data == data);
        SetSelection(presenter);
    }

    //Private
    private void Awake()
    {
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;

        itemPrefab.CreatePool();

        // No delimiter factory or comparers are given, and every row carries the same empty group
        // id.
        itemsList = new GroupsListGeneric<OpPresenter>(listBuilder, null, null, null, false);
        itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

        itemsList.ToggleMultiOpertaions(false);
        itemsList.ReOrder();
        // Applies the presenters from any Refresh that ran before this list existed.
        TryRefreshItems();
    }

    private void TryRefreshItems()
    {
        // itemsList is created only in Awake; before that, Refresh just stores the presenters.
        if (itemsList != null)
        {
            var preferredHeight = listBuilder.GetHeightForXElementsSameHeight(presenters.Count, itemPrefab.height);
            dropdown.SetPreferredContentHeight(preferredHeight);

            itemsList.FullRefresh(presenters, true);
        }
    }

    private void SetSelection(OpPresenter presenter)
    {
        // The caption is rewritten only when toggleHolder.Set returns true; a null presenter sets
        // a null caption.
        if (toggleHolder.Set(presenter))
        {
            dropdown.SetValueCaption(presenter?.data?.Caption);
        }
    }

    private void HandleItemClick(OpPresenter presenter)
    {
        // The selection is set first, so current already holds the clicked operation when
        // OnUserSelectedItem fires.
        SetSelection(presenter);
        DispatchUserSelection(presenter);
    }

    private void HandleItemBeginHover(OpPresenter presenter)
    {
        itemsList.SelectSpecificPresenterPassive(presenter, false);
    }

    private void HandleItemEndHover(OpPresenter presenter)
    {
        itemsList.DeselectSpecificPresenterPassive(presenter);
    }

    private void HandleItemsSelectedByEnter(List<ToggleDataStruct<OpPresenter>> toggledItems)
    {
        // With nothing toggled, data is null and there is nothing to dispatch.
        var presenter = toggledItems.FirstOrDefault(x => x.IsToggled).data;
        if (presenter == null)
        {
            return;
        }
        SetSelection(presenter);
        DispatchUserSelection(presenter);
    }

    private void DispatchUserSelection(OpPresenter presenter)
    {
        // Collapses before notifying; this runs only for clicks and Enter, never from
        // TrySetSelection.
        dropdown.Expanded = false;

        OnUserSelectedItem?.Invoke(presenter.data);
    }

    private void Dropdown_OnExpandedChanged()
    {
        // The list builder runs only while expanded, and OnInteracted fires on opening.
        listBuilder.IsActive = dropdown.Expanded;
        if(dropdown.Expanded)
        {
            OnInteracted?.Invoke();
        }
    }

    /// <summary>
    /// Input goes straight to the items list; Fill labels this picker in the log first.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        itemsListConsumer.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Operation Picker");
        itemsListConsumer.Fill(log);
    }
}
