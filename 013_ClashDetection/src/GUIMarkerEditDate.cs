/*
 * A deadline editor built around a DatePicker that Awake creates from a prefab inside the
 * container. Refresh keeps the return callback and shows the picker with the incoming date. It
 * also subscribes to the picker's value changes so the label stays in step. The label is rebuilt
 * on language changes too. The callback gets one of three results: Done sends the picker's value
 * (or null when it is empty), Reset sends MarkersHelper.NONE_DEADLINE, and Restore sends null.
 * Clear removes the subscription that Refresh added and drops the callback.
 */
using input2;
using iGUI;
using System;
using UnityEngine;
using ui.common;
using Daltalia.Localization;
using info;

[RequireComponent(typeof(iGUIElement))]
public class GUIMarkerEditDate : MonoBehaviour, iEditInfo, IToggleVisibilty, input2.IToggleConsumer, IRefreshableBy<GUIMarkerEditDate.RefreshData>, IClearable
{
    [SerializeField] iGUIElement container;

    [SerializeField] Element doneButton;
    [SerializeField] Element resetDeadline;
    [SerializeField] Element restoreButton;

    [SerializeField] iGUILabel deadlineLabel;
    
    
    [SerializeField] DatePicker datePickerPrefab;
    [SerializeField] DatePickerColorScheme datePickerColorScheme;
    
    /// <summary>
    /// Created in Awake, so Refresh, Clear and the label code all need Awake to have run first.
    /// </summary>
    DatePicker datePicker;

    void IClearable.Clear()
    {
        datePicker.Clear();
        // This undoes the += made in Refresh. Once OnDone is null as well, the buttons report
        // nothing.
        datePicker.Value.OnChanged -= HandleSelectedDateTimeChanged;
        OnDone = null;
        
    }
    
    public struct RefreshData
    {
        public DateTime date;
        public bool canSelectNone;
        public Action<RefNullable<DateTime>> OnReturn;
    }

    /// <summary>
    /// Receives a date, the none-deadline value from Reset, or null from Restore or an empty
    /// picker.
    /// </summary>
    private event Action<RefNullable<DateTime>> OnDone;

    public bool IsOpen()
    {
        return container.enabled;
    }

    private void Awake()
    {
        LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        
        datePicker = Instantiate(datePickerPrefab, container.transform);
        datePicker.ApplyColorScheme(datePickerColorScheme);
        
        doneButton.clickCallback += OnDoneClicked;
        resetDeadline.clickCallback += OnResetClicked;
        restoreButton.clickCallback += OnRestoreClicked;
    }



    #region IToggleConsumer

    bool input2.IToggleConsumer.IsActive => false;
    void input2.IConsumer.Consume(IReusableData inputData) { }
    void input2.IConsumer.Fill(Input2Log log)  { }
    #endregion

    void IRefreshableBy<GUIMarkerEditDate.RefreshData>.Refresh(GUIMarkerEditDate.RefreshData data)
    {
        OnDone = data.OnReturn;
        // Restore, which reports null, is enabled only when the caller allows choosing no
        // deadline.
        restoreButton.setEnabled(data.canSelectNone);
        // A date that MarkersHelper treats as the none deadline is shown as an empty picker rather
        // than as that date.
        var date = MarkersHelper.IsDeadlineNone(data.date) ? null : (DateTime?) data.date;
        
        datePicker.Show(date);
        datePicker.Value.OnChanged += HandleSelectedDateTimeChanged;
        
        RefreshDeadlineLabel();
    }

    public void ToggleVisible(bool visible)
    {
        container.enabled = visible;
    }

    /// <summary>
    /// Reports the picker's current value as though Done had been pressed.
    /// </summary>
    public void ForceClose()
    {
        OnDoneClicked();
    }

#region Handlers

    private void HandleOnLanguageWasChanged()
    {
        RefreshDeadlineLabel();
    }

    private void HandleSelectedDateTimeChanged(DateTime? dt)
    {
        RefreshDeadlineLabel();
    }

    private void OnResetClicked()
    {
        if (OnDone != null)
        {
            OnDone(new RefNullable<DateTime>(MarkersHelper.NONE_DEADLINE));
        }
    }

    private void OnRestoreClicked()
    {
        OnDone?.Invoke(null);
    }

    private void OnDoneClicked()
    {
        if (OnDone != null)
        {
            // get the value from date picker
            var dateTime = datePicker.Value.Value;

            if (dateTime != null)
            {
                OnDone(new RefNullable<DateTime>(dateTime.Value));
            }
            else
            {
                // An empty picker reports null, the same result as Restore.
                OnDone(null);
            }
        }
    }

#endregion

private void RefreshDeadlineLabel()
    {
        var value = datePicker.Value.Value;
        if (value != null)
        {
            deadlineLabel.label.text = GetDateString(value.Value);
        }
        else
        {
            // With no value the label shows the localized "none" text instead of a date.
            deadlineLabel.label.text = aux.UserText.None;
        }
    }

    /// <summary>
    /// The result depends on the day difference between today and the local calendar day of the
    /// value. A value on the day after today gives today minus that day = -1, so "Tomorrow"; 0
    /// gives "Today". Any other difference gives the date formatted as dd/MMM/yyyy.
    /// </summary>
    private string GetDateString(DateTime date)
    {
        var localization = LocalizationImpl.Instance;
        // The value is converted to local time first, so the day comparison uses the same clock as
        // DateTime.Now.
        date = date.ToLocalTime();
        var dt = date.Date;

        int days = (DateTime.Now.Date - dt).Days;

        if (days == 0)
        {
            return localization.Localize("Today");
        }

        if (days == -1)
        {
            return localization.Localize("Tomorrow");
        }

        // Month abbreviations follow the culture currently selected in localization.
        System.Globalization.CultureInfo invariantCultureInfo = localization.currentCulture;
        return date.ToString("dd/MMM/yyyy", invariantCultureInfo); ;
    }
}
