/*
 * A list row for a document choice. It shows a name, tints its background when selected, and turns
 * the container's click and double-click callbacks into its own OnClick and OnDoubleClick events.
 */
using System;
using ui6;
using UnityEngine;
using ui;
using ui.common;
using static vim.Marker;

public class SelectDocumentElementView : BaseViewIGUI, IClickable, IDoubleClickable
{
    [SerializeField] private Element container;
    [SerializeField] private Element label;
    [SerializeField] private Color highlightedColor;
    [SerializeField] public  float  height;

    public event Action OnClick;
    public event Action OnDoubleClick;

    private void Awake()
    {
        container.clickCallback += () =>
        {
            FireClick(false);
        };

        container.doubleClickCallback += () =>
        {
            FireClick(true);
        };
    }

    public  void Refresh(string name, bool state)
    {
        label.Title = name;

        // An unselected row always goes back to white, not to any other colour set on the prefab.
        container.backgroundColor = state ? highlightedColor : Color.white;
    }

    private void FireClick(bool doubleClick)
    {
        if (doubleClick)
        {
            if (OnDoubleClick != null) OnDoubleClick();
        } else
        {
            if (OnClick != null) OnClick();
        }
    }
}
