/*
 * Tracks which preset rows are selected. The flag lives on each PresetEditorPresetPresenter, and
 * the selected presets are cached in a list that is rebuilt only after a change. Select follows
 * list-style clicks: a plain click selects one row and sets the pivot, Ctrl toggles a row, and
 * Shift selects the range from the pivot. Bulk operations select without events and raise
 * OnSelectionChanged once at the end.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using aux;

public class PresetEditorSelection
{
    public event Action OnSelectionChanged;

    /// <summary>
    /// The same list object the caller passes in, so rows the owner adds or removes are seen here.
    /// RefreshSelection has to be called after such changes to rebuild the cache.
    /// </summary>
    private List<PresetEditorPresetPresenter> list = new List<PresetEditorPresetPresenter>();
    /// <summary>
    /// Anchor for Shift ranges; plain and Ctrl clicks set it, Shift clicks do not.
    /// </summary>
    private PresetEditorPresetPresenter pivot;

    private PresetEditorController controller;

    private List<PropertiesPresetData> _cachedList = new List<PropertiesPresetData>();
    private bool selectedListIsDirty = true;

    /// <summary>
    /// Returns the same cached list instance every time; it is rebuilt in list order only when
    /// marked dirty.
    /// </summary>
    public List<PropertiesPresetData> selectedPresets
    {
        get
        {
            if (selectedListIsDirty)
            {
                selectedListIsDirty = false;

                _cachedList.Clear();
                foreach (var item in list)
                {
                    if (item.IsSelected)
                    {
                        _cachedList.Add(item.preset);
                    }
                }
            }
            return _cachedList;
        }
    }

    public int Count
    {
        get { return selectedPresets.Count; }
    }

    public PresetEditorSelection(List<PresetEditorPresetPresenter> list, PresetEditorController controller)
    {
        this.list = list;
        this.controller = controller;
    }

    public void SelectAllVisible()
    {
        foreach (var item in list)
        {
            if(item.isFiltered == false)
            {
                ToggleIsSelected(item, true, false);
            }
        }

        CallOnSelectionChanged();
    }

    public void RefreshSelection()
    {
        selectedListIsDirty = true;
        CallOnSelectionChanged();
    }

    private void CallOnSelectionChanged()
    {
        OnSelectionChanged?.Invoke();
    }

    public void Select(PresetEditorPresetPresenter element, bool ctrl = false)
    {
        bool shift = InputHelper.IsAnyShiftPressed;

        if(!ctrl)
        {
            // A true ctrl argument gives toggle behaviour even without the key held.
            ctrl = InputHelper.IsAnyControlPressed;
        }

        if (shift)
        {
            // Shift alone replaces the selection with the range; Shift with Ctrl adds the range to
            // it.
            if (!ctrl)
            {
                ClearSelection(false);
            }

            ShiftSelect(element);
            return;
        }
        else if (ctrl)
        {
            ToggleIsSelected(element, true);
        }
        else
        {
            ClearSelection(false);
            ToggleIsSelected(element, true, true);
        }

        pivot = element;
    }

    public void ToggleIsSelected(PresetEditorPresetPresenter presenter, bool callOnChangeEvent)
    {
        ToggleIsSelected(presenter, !presenter.IsSelected, callOnChangeEvent);
    }

    public void ToggleIsSelected(PresetEditorPresetPresenter presenter, bool select, bool callOnChangeEvent)
    {
        presenter.Select(select);
        selectedListIsDirty = true;

        if (callOnChangeEvent)
        {
            CallOnSelectionChanged();
        }
    }

    public bool IsSelected(PropertiesPresetData preset)
    {
        return selectedPresets.Contains(preset);
    }

    private void ShiftSelect(PresetEditorPresetPresenter element)
    {
        int start = list.IndexOf(pivot);
        // With no pivot, IndexOf gives -1, so the range starts at row 0. Example: pivot at 2 and a
        // click at 5 selects rows 2 to 5; a click at 1 selects rows 1 to 2.
        start = Mathf.Max(0, start);

        int end = list.IndexOf(element);

        int minI = Mathf.Min(start, end);
        int maxI = Mathf.Max(start, end);

        for (int i = minI; i <= maxI; i++)
        {
            ToggleIsSelected(list[i], true, false);
        }

        CallOnSelectionChanged();
    }

    public void ClearSelection(bool callChangeSelection)
    {
        foreach (var item in list)
        {
            item.Select(false);
        }

        // Reading selectedPresets here may rebuild the cache first; the cache is then emptied and
        // marked dirty.
        selectedPresets.Clear();
        selectedListIsDirty = true;

        if (callChangeSelection)
        {
            CallOnSelectionChanged();
        }
    }
}
