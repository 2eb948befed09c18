/*
 * Checkbox cell of a search-set row. SetIsSelected sets the toggle's look, and a click on the area
 * is only forwarded through OnClick, so any change of selection is left to the subscriber.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetElementCheckbox : ui6.BaseView5
{
    [SerializeField]
    private ButtonToggle5 toggle;

    [SerializeField]
    private Button clickArea;

    public RectTransform rectTransform
    {
        get { return thisContainer; }
    }

    public event System.Action OnClick;

    void Awake()
    {
        clickArea.onClick.AddListener(() => { OnClick?.Invoke(); });
        thisContainer = this.transform as RectTransform;
    }

    public void SetIsSelected(bool value)
    {
        toggle.SetState(value);
    }
}
