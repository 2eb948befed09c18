/*
 * Switches between a day picker and a month picker and holds the chosen date as an evented
 * nullable property. Picking a day sets the value. Clicking the month opens the month picker, and
 * choosing a year and month returns to the day picker on the 1st of that month. Show sets the
 * value and focuses on it, or on today when the value is null.
 */
using System;
using UnityEngine;

public class DatePicker : MonoBehaviour, IDatePickerColorSchemeConsumer
{
	[SerializeField] MonthPicker monthPicker;
	[SerializeField] DayPicker dayPicker;

	public EventedPropertyGet<DateTime?> Value => prop;
	private EventedProperty<DateTime?> prop = new EventedProperty<DateTime?>();

	void Awake()
	{
		dayPicker.OnDaySelected += HandleDaySelected;
		dayPicker.OnMonthClicked += HandleOnMonthClicked;
		monthPicker.yearAndMonthSelected += HandleYearAndMonthSelected;
	}

	public void ApplyColorScheme(DatePickerColorScheme scheme)
	{
		dayPicker.ApplyColorScheme(scheme);
		monthPicker.ApplyColorScheme(scheme);
	}

	public void Show(DateTime? dateTime)
	{
		prop.Value = dateTime;
		this.ShowDayPicker(dateTime ?? DateTime.Today);
	}

	public void Clear()
	{
		// Clears the value without changing which picker is shown or what it displays.
		prop.Value = null;
	}

	void HandleYearAndMonthSelected(int year, int month)
	{
		// Midnight local time on the first day of the chosen month. It is used only as the focus,
		// not as the selected value.
		var dt = new DateTime(year,month,1,0,0,0,DateTimeKind.Local);
		this.ShowDayPicker(dt);
	}

	void HandleOnMonthClicked(DateTime day)
	{
		this.ShowMonthPicker(day);
	}

	void HandleDaySelected(DateTime day)
	{
		prop.Value = day;
	}

	private void ShowDayPicker(DateTime focusDT)
	{
		dayPicker.Visible = true;
		monthPicker.Visible = false;

		// The selected date is passed only when one exists, so a picker can mark it while focused
		// on a different month.
		if (Value.Value.HasValue)
			dayPicker.SetView(focusDT, Value.Value.Value);
		else
			dayPicker.SetView(focusDT);
	}

	private void ShowMonthPicker(DateTime focusDT)
	{
		dayPicker.Visible = false;
		monthPicker.Visible = true;

		if (Value.Value.HasValue)
			monthPicker.SetView(focusDT, Value.Value.Value);
		else
			monthPicker.SetView(focusDT);
	}
}
