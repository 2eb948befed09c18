/*
 * A key/value row in a searchable list. Set stores lowercased copies of both texts for matching,
 * shows the original texts, and decides whether the value is clipped and needs an expand toggle.
 * Contains records which side matched, so SelectItem and HighlightItem color only that side.
 * Visibility and layout go through the iGUIContainer fetched in Awake. ResetView and ResetModel
 * return the row's layout and data to their initial state so the row can be filled again.
 */
using System;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;

public class DecriptionRow : MonoBehaviour, SearchableItem
{
    [SerializeField] private TextControl key;
    [SerializeField] private TextControl value;
    [SerializeField] private iGUIPanel valueBackground;
    public Color defaultColor;
    public Color highlightColor;
    public Color selectionColor;
    public float height;
    public ToggleButton expandButton;
    private iGUIContainer holder;

    private string keyText;
    private string valueText;
    private bool keyContains;
    private bool valueContains;
    private float fullHeight;
    private float initialHeight;
    
    public Action Expanded = () => { };
    public DescriptionGroup descriptionGroupParent;

    public bool IsHided()
    {
        return !holder.enabled;
    }

    public DescriptionGroup GetGroupParent()
    {
        return descriptionGroupParent;
    }

    /// <summary>
    /// The search string is lowercased and compared against the lowercased stored texts, so
    /// matching ignores case. The match flags stay set until the next call and decide which side
    /// the coloring methods paint.
    /// </summary>
    public bool Contains(string searchString)
    {
        if (string.IsNullOrEmpty(searchString))
        {
            keyContains = false;
            valueContains = false;
            return false;
        }

        keyContains = keyText.Contains(searchString.ToLower());
        valueContains = valueText.Contains(searchString.ToLower());

        return keyContains || valueContains;
    }

    public void SelectItem()
    {
        key.backgroundColor = keyContains ? selectionColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? selectionColor : defaultColor;
    }

    public void HighlightItem()
    {
        key.backgroundColor = keyContains ? highlightColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? highlightColor : defaultColor;
    }

    public void RemoveHighlighting()
    {
        key.backgroundColor = defaultColor;
        valueBackground.backgroundColor = defaultColor;
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public void ResetView()
    {
        RestoreVisibility();
        RemoveHighlighting();

        // Both heights fall back to the collapsed height captured in Awake, so a reused row starts
        // collapsed with no stale expanded size.
        fullHeight = height = initialHeight;
        holder.order = 0;
        holder.positionAndSize.y = 0;
    }

    public void ResetModel()
    {
        keyText = string.Empty;
        valueText = string.Empty;
        keyContains = false;
        valueContains = false;
        descriptionGroupParent = null;
        Expanded = () => { };
    }

    public float GetYPosition()
    {
        return holder.getAbsoluteRectNonScaled().y;
    }

    public float GetOrder()
    {
        return holder.order;
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void Hide(bool state)
    {
        holder.setEnabled(!state);
    }

    private void Awake()
    {
        holder = GetComponent<iGUIContainer>();
        // The container's height at Awake becomes the collapsed height that OnExpand and Set fall
        // back to.
        initialHeight = height = holder.getAbsoluteRectNonScaled().height;
        if (expandButton != null)
        {
            expandButton.clickCallback += OnExpand;
        }
    }

    /// <summary>
    /// State 1 is the collapsed state that Set assigns to clipped rows. After the toggle, state 1
    /// uses initialHeight and any other state uses fullHeight. Expanded fires after the height
    /// change so a listener sees the new size.
    /// </summary>
    private void OnExpand()
    {
        expandButton.Toggle();

        height = expandButton.CurrentState == 1 ? initialHeight : fullHeight;
        holder.setHeight(height);

        Expanded();
        value.RefreshVisibleText();
    }

    public void Set(string keyStr, string valStr)
    {
        // Texts longer than 5000 characters become empty, so they are neither shown nor
        // searchable.
        if (keyStr.Length > 5000)
        {
            keyStr = string.Empty;
        }

        if (valStr.Length > 5000)
        {
            valStr = string.Empty;
        }

        keyText = keyStr.ToLower();
        valueText = valStr.ToLower();

        key.Value = keyStr;
        value.Value = valStr;

        // A clipped value gets its full height from the text plus 20 of padding: a required height
        // of 130 gives 150. The button starts collapsed and is enabled. Otherwise the button is
        // disabled and fullHeight equals initialHeight, so expanding cannot change the size.
        if (value.IsClipped)
        {
            if (expandButton != null)
            {
                expandButton.CurrentState = 1;
                expandButton.enabled = true;
            }

            fullHeight = value.RequiredHeight() + 20f;
        }
        else
        {
            if (expandButton != null)
            {
                expandButton.CurrentState = 0;
                expandButton.enabled = false;
            }

            fullHeight = initialHeight;
        }
    }
}
