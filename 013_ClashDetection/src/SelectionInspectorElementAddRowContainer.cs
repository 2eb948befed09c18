/*
 * One table row's non-main cells: it spawns pooled cell views under elementsParent, grows that
 * list on demand as values arrive, and relays click, right-click and double-click from its own hit
 * areas as events. A row presenter drives it by index, with cell i holding table column i+1.
 * UpdateElement must create a cell before SetWidth can size it, and Clear returns every cell to
 * the pool.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

public class SelectionInspectorElementAddRowContainer : BaseView5
{
    public RectTransform rectTransform;
    [SerializeField] SelectionInspectorElementRowColumn dataPrefab;
    [SerializeField] MultiStateButton6 clickArea;
    [SerializeField] RightClickArea rightClickArea;
    [SerializeField] SelInspector.ButtonStateController multiSelectedState;
    [SerializeField] Transform elementsParent;
    [SerializeField] DoubleClickButton doubleClickButton;

    List<SelectionInspectorElementRowColumn> elements = new List<SelectionInspectorElementRowColumn>();

    public event Action OnClick;
    public event Action OnRightClick;
    public event Action OnDoubleClick;

    public void Clear()
    {
        SetHover(false);
        foreach (var e in elements)
            e.Recycle(true);
        elements.Clear();
    }

    private void Awake()
    {
        // The pool must exist before SpawnElement runs, and Awake creates it once per container.
        dataPrefab.CreatePool();
        rectTransform = transform as RectTransform;
        thisContainer = rectTransform;
        clickArea.OnClick.AddListener(() => OnClick?.Invoke());
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        doubleClickButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
        // Only the height is forced to the shared row height; the width is left to the layout.
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, HelperV5.UIElementHeight);
    }

    private void AddElement(string data)
    {
        var c = SpawnElement();
        c.SetText(data);
        elements.Add(c);
    }

    private SelectionInspectorElementRowColumn SpawnElement()
    {
        return dataPrefab.Spawn(elementsParent);
    }

    public void UpdateElement(string data, int index)
    {
        // Grows the list to index+1 cells, and every cell added here gets the same text, gap cells
        // included. For example, 2 cells and index 4 adds three cells, all showing data.
        if (elements.Count <= index)
        {
            while (elements.Count <= index) AddElement(data);
            return;
        }

        elements[index].SetText(data);
    }

    public void RemoveElement(int index)
    {
        // The index must be in range, or the list indexer throws.
        elements[index].Recycle(true);
        elements.RemoveAt(index);
    }

    public void SetWidth(int index, float width)
    {
        if (index >= elements.Count) return;
        elements[index].SetWidth(width);
    }

    public void SetSelected(bool value)
    {
        foreach (var e in elements)
            e.SetSelected(value);

        clickArea.SetState(value ? 1 : 0);
    }

    public void SetHover(bool mouseOver)
    {
        foreach (var e in elements)
            e.SetHover(mouseOver);
    }

    public SelInspector.ButtonStateController GetButtonStateController()
    {
        return multiSelectedState;
    }
}
