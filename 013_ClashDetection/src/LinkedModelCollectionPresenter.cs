/*
 * Presents a list of linked model descriptors that the user can toggle one by one, filter with a
 * wildcard search or toggle all at once, and returns the toggled ones. ReloadData releases the old
 * items and creates one presenter per linked model plus one per selected descriptor not found
 * among them. It then refreshes the list and reapplies the current search text.
 * ToggledItemsCounter follows every toggle change and drives the select-all pictogram, and the
 * leftover selected descriptors feed the missing-grids warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using input2;
using ui.groups_list;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5;

public sealed class LinkedModelCollectionPresenter
{
    private readonly LinkedModelCollectionView view;
    
    private GroupsListGeneric<LinkedModelPresenter> itemController;
    private readonly List<LinkedModelPresenter> itemPresenters = new List<LinkedModelPresenter>();

    /// <summary>
    /// Selected descriptors that matched no linked model at the last load; Release sets it to null.
    /// </summary>
    private IReadOnlyCollection<EntityIdNamed> missedLinkedModels;

    public LinkedModelCollectionPresenter(LinkedModelCollectionView view)
    {
        this.view = view;

        InitializeItemsController();

        view.OnSelectAllClicked += SelectAllHandler;
        view.OnFilterValueChanged += FilterChangedHandler;
        ToggledItemsCounter.OnChanged += RepaintSelectAll;
    }

    #region Logic
    public void ReloadData(IEnumerable<EntityIdNamed> linkedModels, IEnumerable<EntityIdNamed> selecetedModels)
    {
        LoadData(linkedModels, selecetedModels);
        FilterChangedHandler(view?.SearchFilterValue);
    }

    private void LoadData(IEnumerable<EntityIdNamed> linkedModels, IEnumerable<EntityIdNamed> selecetedModels)
    {
        Release();

        // Copying into a new set lets FillItemsController remove matches without touching the
        // caller's collection; null stands for a clash with no selection.
        var fwdHashmap = selecetedModels != null ? new HashSet<EntityIdNamed>(selecetedModels) : null;

        FillItemsController(linkedModels, fwdHashmap);

        itemController.IsActive = true;
        Repaint();
    }

    // items controller
    private void InitializeItemsController()
    {
        itemController = new GroupsListGeneric<LinkedModelPresenter>(view.ListBuilder);
        itemController.ToggleMultiOpertaions(true);
        itemController.OnItemsSelectedByEnter += ProccessToggledItems;
    }

    private void FillItemsController(IEnumerable<EntityIdNamed> linkedDescriptors, HashSet<EntityIdNamed> selecetedHash)
    {
        // The counter starts at the number of selected descriptors. For example, linked {A, B, C}
        // with selected {B, D} gives items A, B (on), C and D (on), a counter of 2 and
        // missedLinkedModels {D}.
        var toggledItemsCounter = selecetedHash?.Count ?? 0;

        // we will walk through the all linked models
        // and then move on to the processing of the remained selected model that is unloaded

        if (linkedDescriptors != null)
        {
            foreach (var linkModelDescriptor in linkedDescriptors)
            {
                // Descriptors with an empty entity id get no item.
                if (linkModelDescriptor.EntityId.IsEmpty)
                {
                    continue;
                }

                // the selected dictionary could be null if the clash is untagged
                var isSelected = selecetedHash?.Contains(linkModelDescriptor) == true;
                // Removing each match leaves only unmatched selections in the set; a descriptor
                // listed twice is toggled only at its first occurrence.
                selecetedHash?.Remove(linkModelDescriptor);

                var presenter = CreateItemPresenter(linkModelDescriptor, isSelected);
                itemPresenters.Add(presenter);
            }
        }
        
        if (selecetedHash != null)
        {
            // Leftover selections are appended after the linked models, toggled on.
            foreach (var remainModelDescriptor in selecetedHash)
            {
                var presenter = CreateItemPresenter(remainModelDescriptor, true);
                itemPresenters.Add(presenter);
            }
        }
        
        missedLinkedModels = selecetedHash;
        ToggledItemsCounter.Value = toggledItemsCounter;
    }

    private LinkedModelPresenter CreateItemPresenter(EntityIdNamed data, bool isSelected)
    {
        var presenter = new LinkedModelPresenter(view.ItemPrefab, data, isSelected);
        // A click goes through the list controller, and the toggle changes it returns update the
        // counter; hovering marks the item passively selected and leaving clears that mark.
        presenter.OnClick += () => ProccessToggledItems(itemController.Presenter_OnClick(presenter));
        presenter.OnBeginHover += () => itemController.SelectSpecificPresenterPassive(presenter, false);
        presenter.OnEndHover += () => itemController.DeselectSpecificPresenterPassive(presenter);

        return presenter;
    }

    /// <summary>
    /// Releases every item presenter, deactivates the list controller and resets the counter and
    /// the warning source; LoadData calls it first, so reloading never stacks items.
    /// </summary>
    public void Release()
    {
        foreach (var presenter in itemPresenters)
        {
            presenter.Release();
        }

        itemPresenters.Clear();

        itemController.IsActive = false;

        ToggledItemsCounter.Value = 0;
        missedLinkedModels = null;
    }

    // filter and selection

    private void SelectAllHandler()
    {
        if (itemPresenters.Count == 0)
        {
            return;
        }

        // With nothing toggled, all items are turned on; otherwise, even when only some are on,
        // all are turned off. For example, 2 of 5 toggled gives all off and a counter of 0.
        var state = ToggledItemsCounter.Value == 0;

        itemPresenters.ForEach(p => p.Toggle(state));
        ToggledItemsCounter.Value = state ? itemPresenters.Count : 0;
    }

    /// <summary>
    /// Compares each presenter's current toggle with the requested one before applying it, so the
    /// counter moves by the net delta; two items switched on and one switched off add 1.
    /// </summary>
    private void ProccessToggledItems(IList<ToggleDataStruct<LinkedModelPresenter>> affectedItems)
    {
        if (affectedItems == null)
        {
            return;
        }

        var toggledDelta = 0;

        foreach (var item in affectedItems)
        {
            var wasToggled = item.data.IsToggled;
            var isToggled = item.IsToggled;

            if (wasToggled != isToggled)
            {
                if (isToggled)
                {
                    toggledDelta++;
                }
                else
                {
                    toggledDelta--;
                }
            }

            item.data?.Toggle(isToggled);
        }
        
        ToggledItemsCounter.Value += toggledDelta;

        Debug.Log($"recalculate toggled items, changed items: {affectedItems.Count}, toggled delta: {toggledDelta}, toggled: {ToggledItemsCounter.Value}");
    }

    public List<EntityIdNamed> GetAppliedLinkedModelDescriptors()
    {
        // Returns null rather than an empty list when nothing is toggled.
        if (ToggledItemsCounter.Value == 0)
        {
            return null;
        }

        var descriptors = new List<EntityIdNamed>(ToggledItemsCounter.Value);

        foreach (var presenter in itemPresenters)
        {
            if (presenter.IsToggled)
            {
                descriptors.Add(presenter.data);
            }
        }

        return descriptors;
    }

    // view
    
    private void RepaintSelectAll(int toggledItemsCounter)
    {
        // Pictogram 0 means none toggled, 1 means all toggled and 2 means partly toggled; 3 of 5
        // gives 2.
        var pictogram = toggledItemsCounter == 0 ? 0 : (toggledItemsCounter == itemPresenters.Count ? 1 : 2);
        view?.RepaintSelectAll(pictogram);
    }

    private void RepaintWarning()
    {
        var warning = aux.CDStateHelper.GetMsgMissingGrids(missedLinkedModels, "000000");
        view?.RepaintWarning(warning);
    }

    /// <summary>
    /// Refreshes the whole list before the select-all control and the warning are updated.
    /// </summary>
    private void Repaint()
    {
        itemController.FullRefresh(itemPresenters, true);

        RepaintSelectAll(ToggledItemsCounter.Value);
        RepaintWarning();
    }

    #endregion

    #region Data

    /// <summary>
    /// Count of toggled items; RepaintSelectAll is subscribed to its changes in the constructor.
    /// </summary>
    public readonly EventedProperty<int> ToggledItemsCounter = new EventedProperty<int>();
    
    /// <summary>
    /// Visibility is read from the view, and switching it off also releases all items.
    /// </summary>
    public bool IsActive
    {
        get => UIHelper.IsVisible(view);
        set
        {
            if (IsActive == value)
            {
                return;
            }
            
            itemController.IsActive = value;
            
            if(!value)
                Release();
        }
    }

    private sealed class LinkedModelPresenter : ListItemPresenter6<LinkedModelView, EntityIdNamed>
    {
        public LinkedModelPresenter(LinkedModelView prefab, EntityIdNamed data, bool isToggled) : base(prefab, data, data.Name)
        {
            isFiltered = false;
            Toggle(isToggled);
        }

        /// <summary>
        /// Null when the model is not loaded; otherwise the number of grids SceneBuilder maps to
        /// the model, or 0 when there is no entry or no SceneBuilder.
        /// </summary>
        public int? NumberOfGrids
        {
            get
            {
                if (aux.CDStateHelper.GetModelState(data.EntityId) != aux.CDStateHelper.ModelIdState.EXISTS_LOADED)
                {
                    return null;
                }

                IReadOnlyList<SceneBuilder.GridMem> gridsOfLink = null;
                SceneBuilder.Instance?.LinkToGridsMap.TryGetValue(data.EntityId, out gridsOfLink);

                return gridsOfLink?.Count ?? 0;
            }
        }
        
        public bool IsMissed => aux.CDStateHelper.GetModelState(data.EntityId) == aux.CDStateHelper.ModelIdState.MISSING;

        protected override string GetCaption()
        {
            return data.Name;
        }

        protected override void RefreshView()
        {
            if (View == null)
            {
                return;
            }

            View.Refresh(Caption, NumberOfGrids, IsSelected, IsToggled, false, IsMissed);
        }
    }
    
    #endregion

    #region Filter

    private void FilterChangedHandler(string value)
    {
        Regex wildcardRegex = null;

        // A null or empty search text filters nothing; any other text becomes a case-insensitive
        // regex.
        if (!string.IsNullOrEmpty(value))
        {
            wildcardRegex = aux.TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);
        }
            
        foreach (var presenter in itemPresenters)
        {
            // isFiltered is true for an item whose name fails the search; ReOrder is called once
            // all flags are set.
            presenter.isFiltered = wildcardRegex != null && GetIsFilteredBySearch(presenter, wildcardRegex);
        }
            
        itemController?.ReOrder();
    }
        
    /// <summary>
    /// Matches against the item's name only and returns true when it does not match.
    /// </summary>
    private bool GetIsFilteredBySearch(LinkedModelPresenter presenter, Regex wildcardRegex)
    {
        var data = presenter.data;
        var markIndex = data.Name;
        
        return !wildcardRegex.IsMatch(markIndex);
    }

    #endregion

    // implementations
    public IConsumer Consumer => itemController;
}
