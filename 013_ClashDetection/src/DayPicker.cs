/*
 * Month calendar that lays out day numbers in a fixed grid of six rows by seven columns, with
 * weeks starting on Monday. Awake builds the grid once from prefabs. SetView or the prev and next
 * buttons change the viewed month, and RefreshView then renumbers the cells, sets the month title,
 * marks today and the selected day and sets the arrows' states. A cell click computes the date
 * from the cell's row and column and raises OnDaySelected; the month title raises OnMonthClicked.
 * Week labels and the month name follow the current localization culture.
 */
using iGUI;
using System;
using System.Collections.Generic;
using ui.common;
using UnityEngine;

public class DayPicker : MonoBehaviour, IDatePickerColorSchemeConsumer
{
	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	private Element monthBtn;

	[SerializeField]
	private ToggleButton prev;

	[SerializeField]
	private ToggleButton next;

	[SerializeField]
	private StyleController monthBtnStyle;

	[SerializeField]
	private List<ToggleStyleController> prevNextStyles;

	[SerializeField]
	private List<StyleController> weekLabelStyles;

	[SerializeField]
	private Transform linesContainer;

	[SerializeField]
	private CalendarLine linePrefab;

	[SerializeField]
	private CalendarDigit digitPrefab;

	public bool Visible
	{
		set
		{
			this.container.setEnabled(value);
		}
	}

	public event Action<DateTime> OnDaySelected;

	public event Action<DateTime> OnMonthClicked;

	private List<CalendarLine> lines = new List<CalendarLine>();

	private int _fromWeekDay;

	private DateTime curViewDate;

	private bool isSelected;

	private DateTime selectedDay;

	private CalendarDigit selectedToday;

	private CalendarDigit selectedByUser;

	private DatePickerColorScheme colorScheme;

	public void SetView(DateTime monthAndYear, DateTime selected)
	{
		this.isSelected = true;
		this.selectedDay = selected.ToLocalTime();
		this.curViewDate = monthAndYear.ToLocalTime();
		this.RefreshView();
	}

	public void SetView(DateTime monthAndYear)
	{
		this.isSelected = false;
		this.curViewDate = monthAndYear.ToLocalTime();
		this.RefreshView();
	}

	public void ApplyColorScheme(DatePickerColorScheme scheme)
	{
		this.colorScheme = scheme;
		this.RefreshWeekColors();
		this.RefreshDaysColors();
		this.RefreshButtonsColors();
	}

	private void Awake()
	{
		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += new Action(this.HandleOnLanguageWasChanged);
		this.RefreshWeekLabels();
		// Six rows of seven cells cover every month: a first day in the last column plus 31 days
		// needs 6 + 31 = 37 cells, which is within 42.
		for (int i = 0; i < 6; i++)
		{
			CalendarLine calendarLine = UnityEngine.Object.Instantiate<CalendarLine>(this.linePrefab);
			calendarLine.transform.parent = this.linesContainer;
			calendarLine.GetComponent<iGUIElement>().order = i;
			Transform transform = calendarLine.transform;
			this.lines.Add(calendarLine);
			for (int j = 0; j < 7; j++)
			{
				CalendarDigit calendarDigit = UnityEngine.Object.Instantiate<CalendarDigit>(this.digitPrefab);
				calendarDigit.transform.parent = transform;
				// The loop variables are copied so each click handler keeps its own row and
				// column.
				int row = i;
				int col = j;
				// Columns 5 and 6, the last two of a Monday-first week, are weekend cells.
				calendarDigit.isWeekend = (6 - j < 2);
				calendarDigit.clickCallback += delegate
				{
					this.HandleClickCallback(row, col);
				};
				calendarDigit.SetOrder(j);
				calendarDigit.SetViewState(false, false);
				calendarLine.nums.Add(calendarDigit);
			}
		}
		this.monthBtn.clickCallback += new Action(this.HandleMonthClicked);
		this.prev.clickCallback += new Action(this.ShowPrevMonthCallback);
		this.next.clickCallback += new Action(this.ShowNextMonthCallback);
		// Reapplies a scheme that was set before Awake, when the lines list was still empty and no
		// digit could receive colors.
		if (this.colorScheme != null)
		{
			this.ApplyColorScheme(this.colorScheme);
		}
	}

	private void OnDestroy()
	{
		// Unsubscribing keeps the localization singleton from calling into a destroyed picker.
		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= new Action(this.HandleOnLanguageWasChanged);
	}

	private void RefreshWeekLabels()
	{
		System.Globalization.CultureInfo currentCulture = Daltalia.Localization.LocalizationImpl.Instance.currentCulture;
		for (int i = 0; i < this.weekLabelStyles.Count; i++)
		{
			int sundayFirstIndex;
			// Labels run Monday-first, while AbbreviatedDayNames starts on Sunday. Label i
			// therefore takes name i + 1, and the last label wraps to index 0.
			if ((sundayFirstIndex = i + 1) == 7)
			{
				sundayFirstIndex = 0;
			}
			this.weekLabelStyles[i].SetText(currentCulture.DateTimeFormat.AbbreviatedDayNames[sundayFirstIndex]);
		}
	}

	private void RefreshWeekColors()
	{
		for (int i = 0; i < this.weekLabelStyles.Count; i++)
		{
			// Labels 5 and 6 use weekend colors, matching the weekend cells.
			bool flag = i >= 5;
			StyleController styleController = this.weekLabelStyles[i];
			ColorSet backgroundState = flag ? this.colorScheme.weekendBackColors : this.colorScheme.weekdayBackColors;
			ColorSet labelState = flag ? this.colorScheme.weekendTextColors : this.colorScheme.weekdayTextColors;
			styleController.UpdateColors(backgroundState, labelState);
		}
	}

	private void RefreshDaysColors()
	{
		foreach (CalendarLine current in this.lines)
		{
			current.ApplyColorScheme(this.colorScheme);
		}
	}

	private void RefreshButtonsColors()
	{
		ColorSet colorSet = this.colorScheme.normalTextColors;
		ColorSet colorSet2 = this.colorScheme.highlightBackColors;
		foreach (ToggleStyleController current in this.prevNextStyles)
		{
			current.UpdateColors(colorSet, colorSet, colorSet2, colorSet2);
		}
		this.monthBtnStyle.UpdateColors(this.colorScheme.normalBackColors, this.colorScheme.normalTextColors);
	}

	private void HandleOnLanguageWasChanged()
	{
		this.RefreshWeekLabels();
		// The view is rebuilt because the month title is formatted with the new culture.
		this.RefreshView();
	}

	private void HandleMonthClicked()
	{
		if (this.OnMonthClicked != null)
		{
			this.OnMonthClicked(this.curViewDate);
		}
	}

	private void ShowPrevMonthCallback()
	{
		this.curViewDate = this.curViewDate.AddMonths(-1);
		this.RefreshView();
	}

	private void ShowNextMonthCallback()
	{
		this.curViewDate = this.curViewDate.AddMonths(1);
		this.RefreshView();
	}

	private void HandleClickCallback(int row, int column)
	{
		// This reverses the cell layout: day = 1 + row * 7 + column - _fromWeekDay. For a month
		// starting on a Wednesday (_fromWeekDay 2), row 0 column 2 gives day 1, and row 1 column 0
		// gives day 6. The time is set to noon.
		this.selectedDay = new DateTime(this.curViewDate.Year, this.curViewDate.Month, 1 + row * 7 + column - this._fromWeekDay, 12, 0, 0);
		// Marking the date Local means the ToLocalTime call inside SetView returns it unchanged.
		this.selectedDay = DateTime.SpecifyKind(this.selectedDay, DateTimeKind.Local);
		this.SetView(this.curViewDate, this.selectedDay);
		if (this.OnDaySelected != null)
		{
			this.OnDaySelected(this.selectedDay);
		}
	}

	private void RefreshView()
	{
		DateTime dateTime = this.curViewDate;
		DateTime dateTime2 = dateTime;
		dateTime2 = dateTime2.AddDays((double)(-(double)dateTime2.Day + 1));
		// DayOfWeek counts from Sunday = 0. Subtracting 1 and mapping -1 to 6 gives a Monday-first
		// column, so Monday is 0 and Sunday is 6.
		int num = (int)dateTime2.DayOfWeek - 1;
		int num2;
		if ((num2 = num) == -1)
		{
			num2 = 6;
		}
		int daysInMonth = DateTime.DaysInMonth(dateTime.Year, dateTime.Month);
		// SetNumbers must run before RefreshSelected, which locates cells through the _fromWeekDay
		// stored here.
		this.SetNumbers(num2, daysInMonth);
		System.Globalization.CultureInfo currentCulture = Daltalia.Localization.LocalizationImpl.Instance.currentCulture;
		string text = dateTime.ToString("MMMM", currentCulture);
		this.monthBtn.Title = string.Format("{0} {1}", text, dateTime.Year);
		this.RefreshSelected();
		if (this.isSelected)
		{
			ToggleButton prevButton = this.prev;
			int currentState;
			// Each arrow is set to 1 when the selected day lies in a month in its direction: prev
			// for an earlier month, next for a later one. Both are 0 in the selected month or when
			// there is no selection.
			if (this.selectedDay.Year < dateTime.Year || (this.selectedDay.Year == dateTime.Year && this.selectedDay.Month < dateTime.Month))
			{
				currentState = 1;
			}
			else
			{
				currentState = 0;
			}
			prevButton.CurrentState = currentState;
			ToggleButton nextButton = this.next;
			int currentState2;
			if (this.selectedDay.Year > dateTime.Year || (this.selectedDay.Year == dateTime.Year && this.selectedDay.Month > dateTime.Month))
			{
				currentState2 = 1;
			}
			else
			{
				currentState2 = 0;
			}
			nextButton.CurrentState = currentState2;
		}
		else
		{
			this.prev.CurrentState = 0;
			this.next.CurrentState = 0;
		}
	}

	private void RefreshSelected()
	{
		if (this.selectedToday != null)
		{
			this.selectedToday.SetViewState(false, false);
			this.selectedToday = null;
		}
		if (this.selectedByUser != null)
		{
			this.selectedByUser.SetViewState(false, false);
			this.selectedByUser = null;
		}
		if (this.isSameMonth(DateTime.Today, this.curViewDate))
		{
			this.selectedToday = this.GetDigitByDate(DateTime.Today);
			this.selectedToday.SetViewState(true, false);
		}
		if (this.isSelected && this.isSameMonth(this.selectedDay, this.curViewDate))
		{
			this.selectedByUser = this.GetDigitByDate(this.selectedDay);
			// When the selected day is also today, a single cell shows both marks.
			if (this.selectedToday == this.selectedByUser)
			{
				this.selectedToday.SetViewState(true, true);
			}
			else
			{
				this.selectedByUser.SetViewState(false, true);
			}
		}
	}

	private CalendarDigit GetDigitByDate(DateTime date)
	{
		// The index counts from the first grid cell: with _fromWeekDay 2, day 10 is index 11,
		// which is row 1, column 4.
		int cellIndex = this._fromWeekDay + date.Day - 1;
		int row = cellIndex / 7;
		int index = cellIndex % 7;
		return this.lines[row].nums[index];
	}

	private bool isSameMonth(DateTime a, DateTime b)
	{
		return a.Year == b.Year && a.Month == b.Month;
	}

	private void SetNumbers(int fromWeekDay, int daysInMonth)
	{
		this._fromWeekDay = fromWeekDay;
		for (int i = 0; i < this.lines.Count; i++)
		{
			for (int j = 0; j < 7; j++)
			{
				CalendarDigit calendarDigit = this.lines[i].nums[j];
				// Cells outside 1..daysInMonth are hidden, but SetNum still receives their zero,
				// negative or too-large value.
				int num = 1 + i * 7 + j - fromWeekDay;
				calendarDigit.Visible = (num >= 1 && num <= daysInMonth);
				calendarDigit.SetNum(num);
			}
		}
	}
}
