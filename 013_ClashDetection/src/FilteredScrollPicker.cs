/*
 * A filtered, scrollable single-choice list of IUniqueData items. Refresh throws away the old
 * rows, wraps each item in a selectable model, applies the current search to it, marks the
 * requested item and scrolls to it. A click marks the row and reports its data through
 * OnElementPicked; ResetModel empties the list, clears the search and scrolls back to the top.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class FilteredScrollPicker : FilteredScroll<PickerListBuilder, UniqueSelectableModel, SelectableView>
{
    class SearchRequest : SearchRequest5<UniqueSelectableModel>
    {
        public override bool MatchFilter(UniqueSelectableModel item)
        {
            // An empty search shows every row; otherwise the display name has to match the
            // wildcard pattern.
            if (StringRequest == string.Empty)
                return true;

            if (wildcardRegex.IsMatch(item.data.nameStr))
                return true;

            return false;
        }

        public SearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, false)
        {
        }
    }
    
    public System.Action<IUniqueData> OnElementPicked;
    
    public override void Init()
    {
        var searchRequest = new SearchRequest(filterInput);
        // The search request is connected before base.Init runs.
        ConnectRequest(searchRequest);
        base.Init();
    }

    UniqueSelectableModel selected { get; set; }

    public void Refresh(List<IUniqueData> list, IUniqueData toSelect, bool focusOnSelected = true)
    {
        ResetModel();

        // Each click handler captures its own model, because newitem is declared inside the loop
        // body.
        for (int i = 0; i < list.Count; i++)
        {
            var newitem = new UniqueSelectableModel(list[i]);
            newitem.Click += () => { HandleClick(newitem); };
            // Rows are marked against the current search at creation, so they come in already
            // filtered.
            newitem.isFiltered = !filter.PassFilter(newitem);
            items.Add(newitem);
        }

        UniqueSelectableModel selectedModel = null;

        // Matched by Id, so a different instance describing the same item still selects its row.
        if (toSelect != null)
            selectedModel = items.Find(it => it.data.Id == toSelect.Id);
        
        Select(selectedModel);

        listBuilder.SetDirty();

        // Scrolls only when something was found to select.
        if (focusOnSelected && selectedModel != null)
            listBuilder.FocusOnElement(selectedModel);
        
    }

    /// <summary>
    /// Releases every row model before dropping it.
    /// </summary>
    public void ResetModel()
    {
        selected = null;

        items.ForEach(it=>it.Release());
        items.Clear();
        
        filterInput.Clear();

        listBuilder.SetTopOffsetNow(0);
    }
    
    void HandleClick( UniqueSelectableModel model)
    {
        Select(model);

        OnElementPicked(model.data);
    }

    /// <summary>
    /// Keeps at most one row marked: the old one is unmarked before the new one is marked, and
    /// passing null clears the mark.
    /// </summary>
    void Select(UniqueSelectableModel model)
    {
        if (model == selected)
            return;

        if (selected != null)
        {
            selected.ToggleSelected(false);
        }

        selected = model;

        if (selected != null)
        {
            selected.ToggleSelected(true);
        }
    }
}
