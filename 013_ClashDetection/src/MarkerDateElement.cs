/*
 * Shows one date in a label and reformats it whenever the localization language changes. Init
 * stores the date and fills the label. The language subscription added in Awake is removed in
 * OnDestroy.
 */
using System;
using iGUI;
using UnityEngine;
using Daltalia.Localization;

[RequireComponent(typeof(iGUIElement))]
public class MarkerDateElement:MonoBehaviour
{
    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    public iGUILabel dateLabel;
    private DateTime initDate;

    private void Awake()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged += RefreshDateLabel;
    }

    private void OnDestroy()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshDateLabel;
    }

    public void Init(DateTime date)
    {
        initDate = date;
        RefreshDateLabel();
        container.backgroundColor = Color.white;
    }

    void RefreshDateLabel()
    {
        dateLabel.label.text = Markers2.GetDateString_ToLocal(initDate, false, true);
    }

    public void SetBackground(Color color)
    {
    }
}
