/*
 * A collapsible group of DecriptionRow items under a titled toggle button. AddDescription adopts a
 * row: it zeroes the row's y position, sets the group as its parent and replaces the row's own
 * Expanded callback with a no-op. The expanded flag mirrors the toggle. Each toggle hides or shows
 * every row and then fires the group's Expanded callback so a listener can relayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui.text;
using iGUI;
using ui.common;
using UnityEngine;

public class DescriptionGroup : MonoBehaviour
{
    [SerializeField] private ToggleButton expandButton;
    [SerializeField] private iGUIContainer descriptionsHolder;
    private List<DecriptionRow> descriptions;
    private bool expanded = true;
    public Action Expanded = () => { };
    private iGUIContainer holder;

    private void Awake()
    {
        descriptions = new List<DecriptionRow>();
        expandButton.clickCallback += OnExpandClick;
        holder = GetComponent<iGUIContainer>();
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void SetName(string categoryName)
    {
        expandButton.Title = categoryName;
    }

    public void AddDescription(DecriptionRow description)
    {
        descriptions.Add(description);
        description.GetComponent<iGUIElement>().positionAndSize.y = 0;
        description.descriptionGroupParent = this;
        description.Expanded = () => { };
    }

    /// <summary>
    /// Acting only on a real change keeps repeated Expand(true) or Expand(false) calls from
    /// flipping the group back.
    /// </summary>
    public void Expand(bool state)
    {
        if (state == expanded)
        {
            return;
        }

        OnExpandClick();
    }

    private void OnExpandClick()
    {
        expandButton.Toggle();

        expanded = !expanded;
        if (expanded)
        {
            ShowItems();
        }
        else
        {
            HideItems();
        }

        Expanded();
    }

    private void HideItems()
    {
        foreach (var description in descriptions)
        {
            description.Hide(true);
        }
    }

    private void ShowItems()
    {
        // Rows that compare equal to null, which includes destroyed Unity objects, are skipped.
        var visible = descriptions.Where(description => description != null);
        
        foreach (var description in visible)
        {
            description.Hide(false);
        }
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public void ResetView()
    {
        RestoreVisibility();
        holder.order = 0;
        holder.positionAndSize.y = 0;
        // Button state 0 corresponds to expanded. The rows' own visibility is not touched here.
        expanded = true;
        expandButton.CurrentState = 0;
    }

    public void ResetModel()
    {
        // Only the references are dropped; the rows keep their parent and state until they are
        // reset themselves.
        descriptions.Clear();
        Expanded = () => { };
    }
}
