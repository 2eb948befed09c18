/*
 * A filtered scroll list of toggles over named items, with selection kept in each model's state.
 * Adding an item creates a model, wires its click to flip that state, sets its filtered flag from
 * the current filter and marks the builder dirty. Every selection change raises OnSelectedChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIMultiSelectList : FilteredScroll<TogglesListBuilder5, ToggleModel5, ToogleIView5>
{
    public event System.Action OnSelectedChanged = () => { };

    public void Reset(List<IGotName> dataList)
    {
        Clear();

        for (int i = 0; i < dataList.Count; i++)
        {
            AddNew(dataList[i]);
        }

        // Raised because rebuilding discards the previous selection.
        OnSelectedChanged();
        listBuilder.SetDirty();
    }

    public void Clear()
    {
        // Each model is released before the list is emptied.
        items.ForEach(it => { it.Release(); });
        items.Clear();
    }

    public void Add(IGotName data)
    {
        AddNew(data);
    }

    public void ClearSelection()
    {
        foreach (var item in items)
        {
            item.state = false;
            item.Refresh();
        }

        OnSelectedChanged();
    }

    private void AddNew(IGotName data)
    {
        var newitem = new ToggleModel5(data);
        newitem.OnClick += () => { HandleClick(newitem); };
        // isFiltered true means the current filter hides the item.
        newitem.isFiltered = !filter.PassFilter(newitem);
        items.Add(newitem);

        listBuilder.SetDirty();
    }

    public void Select(List<IGotName> dataList)
    {
        foreach (var data in dataList)
        {
            // Matches by reference; entries not in the list are ignored, and this only turns items
            // on, never clearing other selections.
            var smt = items.Find(t => t.data == data);
            if (smt != null)
            {
                smt.state = true;
                smt.Refresh();
            }
        }

        OnSelectedChanged();
    }

    public void SelectByName(List<string> dataList)
    {
        foreach (var data in dataList)
        {
            // Matches by name and sets only the first item with that name.
            var smt = items.Find(t => t.data.nameStr == data);
            if (smt != null)
            {
                smt.state = true;
                smt.Refresh();
            }
        }

        OnSelectedChanged();
    }

    public bool Exists(string name)
    {
        return items.Exists(t => t.data.nameStr == name);
    }

    public List<IGotName> GetSelected()
    {
        // Returns the data of every item whose state is on, in list order.
        return items.FindAll(t => t.state).ConvertAll(t2 => t2.data);
    }

    void HandleClick(ToggleModel5 model)
    {
        // Flips the state, updates its view and reports the change.
        model.state = !model.state;
        model.Refresh();
        OnSelectedChanged();
    }
}
