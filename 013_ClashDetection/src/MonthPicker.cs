/*
 * Year view of a month picker: a three-by-four grid of twelve month cells built once in Awake,
 * with arrows that move the viewed year. SetView sets the year and an optional selected date.
 * RefreshView writes the year label, marks the current month when the current year is viewed,
 * marks the selected month and sets the arrows' states. Clicking a cell selects the first day of
 * that month in the viewed year and raises yearAndMonthSelected with the year and month. Month
 * names follow the localization culture and are rebuilt on a language change.
 */
using iGUI;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

public class MonthPicker : MonoBehaviour, IDatePickerColorSchemeConsumer
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private Element yearLabel;

	[SerializeField]
	private ToggleButton prev;

	[SerializeField]
	private ToggleButton next;

	[SerializeField]
	private List<ToggleStyleController> prevNextStyles;

	[SerializeField]
	private StyleController yearStyle;

	[SerializeField]
	private Transform linesContainer;

	[SerializeField]
	private iGUIElement linePrefab;

	[SerializeField]
	private CalendarDigit monthPrefab;

	public bool Visible
	{
		set
		{
			this.container.setEnabled(value);
		}
	}

	public event Action<int, int> yearAndMonthSelected;

	private DateTime curViewDate;

	private bool isSelected;

	private DateTime selectedDate;

	private CalendarDigit todayMonth;

	private CalendarDigit selectedMonth;

	private List<CalendarDigit> months = new List<CalendarDigit>();

	private DatePickerColorScheme colorScheme;

	public void SetView(DateTime viewDate)
	{
		this.isSelected = false;
		this.curViewDate = viewDate;
		this.RefreshView();
	}

	public void SetView(DateTime viewDate, DateTime selectDate)
	{
		this.isSelected = true;
		this.curViewDate = viewDate;
		this.selectedDate = selectDate;
		this.RefreshView();
	}

	public void ApplyColorScheme(DatePickerColorScheme scheme)
	{
		this.colorScheme = scheme;
		this.RefreshMonthsColors();
		this.RefreshElementsColors();
	}

	private void Awake()
	{
		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += new Action(this.HandleOnLanguageWasChanged);
		System.Globalization.CultureInfo currentCulture = Daltalia.Localization.LocalizationImpl.Instance.currentCulture;
		int monthOrder = 0;
		// Cells are added row by row, so months[index] holds month index + 1 in calendar order,
		// which RefreshView relies on.
		for (int j = 0; j < 3; j++)
		{
			iGUIElement iGUIElement = UnityEngine.Object.Instantiate<iGUIElement>(this.linePrefab);
			iGUIElement.transform.parent = this.linesContainer;
			iGUIElement.order = j;
			Transform transform = iGUIElement.transform;
			for (int k = 0; k < 4; k++)
			{
				CalendarDigit calendarDigit = UnityEngine.Object.Instantiate<CalendarDigit>(this.monthPrefab);
				calendarDigit.transform.parent = transform;
				// The running month index is copied so each handler keeps its own value.
				int localk = monthOrder;
				calendarDigit.clickCallback += delegate
				{
					this.HandleClickCallback(localk);
				};
				calendarDigit.SetOrder(k);
				// Only the month of this date is used, to obtain its abbreviated name.
				DateTime dateTime = new DateTime(2015, monthOrder + 1, 1);
				calendarDigit.SetTitle(dateTime.ToString("MMM", currentCulture));
				calendarDigit.SetViewState(false, false);
				this.months.Add(calendarDigit);
				monthOrder++;
			}
		}
		this.prev.clickCallback += new Action(this.ShowPrevMonthCallback);
		this.next.clickCallback += new Action(this.ShowNextMonthCallback);
		// Reapplies a scheme that was set before Awake, when the months list was still empty.
		if (this.colorScheme != null)
		{
			this.ApplyColorScheme(this.colorScheme);
		}
	}

	private void OnDestroy()
	{
		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= new Action(this.HandleOnLanguageWasChanged);
	}

	private void HandleOnLanguageWasChanged()
	{
		// Skips renaming until Awake has built all twelve cells.
		if (this.months.Count != 12)
		{
			return;
		}
		System.Globalization.CultureInfo currentCulture = Daltalia.Localization.LocalizationImpl.Instance.currentCulture;
		for (int i = 0; i < 12; i++)
		{
			DateTime dateTime = new DateTime(2015, i + 1, 1);
			this.months[i].SetTitle(dateTime.ToString("MMM", currentCulture));
		}
	}

	private void ShowPrevMonthCallback()
	{
		// These arrows move the view by a whole year.
		this.curViewDate = this.curViewDate.AddYears(-1);
		this.RefreshView();
	}

	private void ShowNextMonthCallback()
	{
		this.curViewDate = this.curViewDate.AddYears(1);
		this.RefreshView();
	}

	private void HandleClickCallback(int mIndex)
	{
		// The selection always lands on day 1 of the clicked month.
		DateTime arg = new DateTime(this.curViewDate.Year, mIndex + 1, 1);
		this.SetView(this.curViewDate, arg);
		if (this.yearAndMonthSelected != null)
		{
			this.yearAndMonthSelected(arg.Year, arg.Month);
		}
	}

	private void RefreshElementsColors()
	{
		ColorSet colorSet = this.colorScheme.normalTextColors;
		ColorSet colorSet2 = this.colorScheme.highlightBackColors;
		foreach (ToggleStyleController current in this.prevNextStyles)
		{
			current.UpdateColors(colorSet, colorSet, colorSet2, colorSet2);
		}
		this.yearStyle.UpdateColors(this.colorScheme.weekdayBackColors, this.colorScheme.weekdayTextColors);
	}

	private void RefreshMonthsColors()
	{
		foreach (CalendarDigit current in this.months)
		{
			current.ApplyColorScheme(this.colorScheme);
		}
	}

	private void RefreshView()
	{
		this.yearLabel.label.text = this.curViewDate.Year.ToString();
		// Previous marks are cleared before new ones are set, so a year change leaves no stale
		// highlight.
		if (this.selectedMonth != null)
		{
			this.selectedMonth.SetViewState(false, false);
			this.selectedMonth = null;
		}
		if (this.todayMonth != null)
		{
			this.todayMonth.SetViewState(false, false);
			this.todayMonth = null;
		}
		if (this.curViewDate.Year == DateTime.Today.Year)
		{
			this.todayMonth = this.months[DateTime.Today.Month - 1];
			this.todayMonth.SetViewState(true, false);
		}
		if (this.isSelected && this.curViewDate.Year == this.selectedDate.Year)
		{
			this.selectedMonth = this.months[this.selectedDate.Month - 1];
			// If the selected month is also the current month, a single cell shows both marks.
			if (this.selectedMonth == this.todayMonth)
			{
				this.selectedMonth.SetViewState(true, true);
			}
			else
			{
				this.selectedMonth.SetViewState(false, true);
			}
		}
		if (this.isSelected)
		{
			// Each arrow gets state 1 when the selected year lies in its direction: with a
			// selection in an earlier year only prev is 1, and in a later year only next. In the
			// same year, or with no selection, both are 0.
			this.prev.CurrentState = ((this.selectedDate.Year < this.curViewDate.Year) ? 1 : 0);
			this.next.CurrentState = ((this.selectedDate.Year <= this.curViewDate.Year) ? 0 : 1);
		}
		else
		{
			this.prev.CurrentState = 0;
			this.next.CurrentState = 0;
		}
	}
}
