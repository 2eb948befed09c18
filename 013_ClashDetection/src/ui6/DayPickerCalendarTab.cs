/*
 * Draws a month as a fixed grid of 42 pooled day cells, 6 rows by 7 columns, with Monday in the
 * first column. curViewDate selects the month. RefreshView works out the column of day 1, numbers
 * the cells, hides cells outside the month, writes the localized month title and marks today and
 * the selected day. A click on a cell is mapped from its row and column back to a date, redrawn as
 * selected and reported through OnDaySelected. The prev and next buttons move the view by one
 * month. The month button reports the viewed month through OnMonthClicked. The color scheme is
 * kept so that cells created later and a later Awake can apply it.
 */
using System;
using System.Collections.Generic;
using ui6.styles;
using UnityEngine;
using Daltalia.Localization;
using Debug = UnityEngine.Debug;

namespace ui6
{
    public class DayPickerCalendarTab : MonoBehaviour, IDatePickerColorSchemeConsumer
    {
        [SerializeField] RectTransform container;

        [Header("Elements")]
        [SerializeField] UnityEngine.UI.Button monthBtn;
        [SerializeField] ZText monthBtnLabel;
        [SerializeField] UnityEngine.UI.Image monthBtnBG;
        [SerializeField] ToggleButton6 prevBtn;
        [SerializeField] ToggleButton6 nextBtn;
        [SerializeField] UnityEngine.UI.Image prevBtnIcon;
        [SerializeField] UnityEngine.UI.Image nextBtnIcon;
        [SerializeField] List<ZText> weekDayLabels;
        
        [Header("Styles")] 
        [SerializeField] DynamicSelectableStyleController6 monthBtnStyle;
        [SerializeField] List<DynamicToggleStyleController6> prevNextStyles;
        
        [Header("Items")]
        [SerializeField] RectTransform itemsContainer;
        [SerializeField] CalendarItemView itemPrefab;
        /// <summary>
        /// Cells in row-major order: index = row * 7 + col.
        /// </summary>
        List<CalendarItemView> dayItems = new List<CalendarItemView>();
        private const int WeekRowsCount = 6;
        private const int DaysInWeekCount = 7;

        /// <summary>
        /// Grid index of day 1 of the viewed month, 0 for Monday through 6 for Sunday; set by
        /// SetDayItemsNumbers and read by GetDayItemByDate and HandleClickCallback.
        /// </summary>
        int _fromWeekDay;
        
        DateTime curViewDate;
        /// <summary>
        /// Tells whether selectedDay holds a real selection; when false, selectedDay is ignored.
        /// </summary>
        bool isSelected;
        DateTime selectedDay;

        /// <summary>
        /// The cells currently marked are remembered so RefreshSelected can clear exactly those
        /// before marking new ones.
        /// </summary>
        CalendarItemView todayItem;
        CalendarItemView selectedItem;

        public bool Visible
        {
            get { return container.gameObject.activeSelf; }
            set { container.gameObject.SetActive(value); }
        }

        /// <summary>
        /// Stays null until ApplyColorScheme is called, and every use is guarded by a null check.
        /// </summary>
        DatePickerColorScheme colorScheme;

        public event Action<DateTime> OnDaySelected;
        public event Action<DateTime> OnMonthClicked;

        void Awake()
        {
            // The subscription is removed in OnDestroy.
            LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

            RefreshWeekLabelsLocale();
            
            // RefreshView also creates the cells on demand, so a SetView call before Awake may
            // already have filled the list; the check stops a second set of 42 from being spawned.
            if (dayItems.Count == 0)
            {
                InitDayItems();
            }

            monthBtn.onClick.AddListener(HandleMonthBtnClick);
            prevBtn.OnClick.AddListener(HandlePrevBtnClick);
            nextBtn.OnClick.AddListener(HandleNextBtnClick);

            // Reapplies a scheme that was set before Awake ran.
            if (colorScheme != null)
            {
                ApplyColorScheme(colorScheme);
            }
        }

        void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
        }

        void InitDayItems()
        {
            // The pool is sized to exactly the 42 cells the grid needs.
            ObjectPoolExtensions.CreatePool(itemPrefab, DaysInWeekCount * WeekRowsCount);
            for (var row = 0; row < WeekRowsCount; row++)
            {
                for (var col = 0; col < DaysInWeekCount; col++)
                {
                    var view = ObjectPoolExtensions.Spawn(itemPrefab, itemsContainer);
                    // Copies are needed because a C# for-loop variable is shared across
                    // iterations; capturing row and col directly would make every handler see the
                    // final values.
                    int rowf = row;
                    int colf = col;
                    // With a Monday-first layout, columns 5 and 6 are Saturday and Sunday.
                    view.IsWeekend = col >= 5;
                    view.OnClick += () => HandleClickCallback(rowf, colf);
                    view.SetViewState(false, false);

                    if (colorScheme != null)
                    {
                        view.ApplyColorScheme(colorScheme);
                    }
                    
                    dayItems.Add(view);
                }
            }
        }

        public void SetView(DateTime monthAndYear, DateTime selected)
        {
            isSelected = true;
            // ToLocalTime leaves a Local-kind value unchanged but treats an Unspecified one as UTC
            // and shifts it.
            selectedDay = selected.ToLocalTime();
            curViewDate = monthAndYear.ToLocalTime();

            RefreshView();
        }

        public void SetView(DateTime monthAndYear)
        {
            isSelected = false;
            curViewDate = monthAndYear.ToLocalTime();
            
            RefreshView();
        }

        public void ApplyColorScheme(DatePickerColorScheme scheme)
        {
            colorScheme = scheme;
            RefreshWeekColors();
            RefreshDaysColors();
            RefreshButtonsColors();
        }

        void RefreshWeekLabelsLocale()
        {
            var cultureInfo = LocalizationImpl.Instance.currentCulture;

            // AbbreviatedDayNames starts with Sunday at index 0, so each label takes the next
            // index and the seventh wraps: idx 0 → 1 (Monday), idx 6 → 7 → 0 (Sunday).
            for (var idx = 0; idx < weekDayLabels.Count; ++idx)
            {
                var i = idx + 1;
                if (i == 7)
                {
                    i = 0;
                }
                
                weekDayLabels[idx].text = cultureInfo.DateTimeFormat.AbbreviatedDayNames[i];
            }
        }

        void RefreshWeekColors()
        {
            var weekColor = colorScheme.weekdayTextColors.normalColor;
            var weekendColor = colorScheme.weekendTextColors.normalColor;
            
            for (var i = 0; i < weekDayLabels.Count; i++)
            {
                var text = weekDayLabels[i];
                // Same Monday-first rule as the cells: header columns 5 and 6 get the weekend
                // color.
                var color = i >= 5 ? weekendColor : weekColor;

                text.color = color;
            }
        }

        void RefreshDaysColors()
        {
            foreach (var dayItemView in dayItems)
            {
                dayItemView.ApplyColorScheme(colorScheme);
            }
        }

        void RefreshButtonsColors()
        {
            var normalText = new ColorStyle6.Preset(colorScheme.normalTextColors);
            var pressedText = new ColorStyle6.Preset(colorScheme.highlightBackColors);
            // Each controller in the list gets styles for both arrow icons, not only its own
            // button's icon.
            foreach (var styleController in prevNextStyles)
            {
                styleController.ClearStyles();
                styleController.AddColorStyle(new ColorToggleStyle6(prevBtnIcon, normalText, pressedText), false);
                styleController.AddColorStyle(new ColorToggleStyle6(nextBtnIcon, normalText, pressedText),
                    true);
            }
            
            var fill = new ColorStyle6.Preset(colorScheme.normalBackColors);

            monthBtnStyle.ClearStyles();
            monthBtnStyle.AddColorStyle(new ColorStyle6(monthBtnBG, fill), false);
            monthBtnStyle.AddColorStyle(new ColorStyle6(monthBtnLabel, normalText), true);
        }
        
        void HandleOnLanguageWasChanged()
        {
            RefreshWeekLabelsLocale();
            RefreshView();
        }

        void HandleMonthBtnClick()
        {
            // Sends the month being viewed, not the selected day, so the month picker opens where
            // the user is looking.
            OnMonthClicked?.Invoke(curViewDate);
        }
        
        void HandlePrevBtnClick()
        {
            curViewDate = curViewDate.AddMonths(-1);
            RefreshView();
        }

        void HandleNextBtnClick()
        {
            curViewDate = curViewDate.AddMonths(1);
            RefreshView();
        }
        
        void HandleClickCallback(int row, int column)
        {
            // Inverts the cell numbering: day = 1 + row*7 + col - offset, e.g. with offset 2, row
            // 0 col 2 gives day 1 and row 1 col 0 gives day 6; the time is set to 12:00.
            selectedDay = new DateTime(curViewDate.Year, curViewDate.Month, 1 + row * DaysInWeekCount + column - _fromWeekDay,12,0,0);
            // Marking the value as Local means the ToLocalTime call in SetView leaves it unchanged
            // instead of shifting it as if it were UTC.
            selectedDay = DateTime.SpecifyKind(selectedDay, DateTimeKind.Local);
            // Redraws the same month with the new selection before listeners are told.
            SetView(curViewDate, selectedDay);

            OnDaySelected?.Invoke(selectedDay);
        }
        
        void RefreshView()
        {
            DateTime day = this.curViewDate;
            // Steps back Day-1 days to reach the 1st while keeping the time, e.g. the 17th becomes
            // AddDays(-16).
            var firstDayOfMonth = day.AddDays(-day.Day + 1);
            // DayOfWeek counts Sunday as 0, so subtracting 1 makes Monday 0, and Sunday's -1
            // becomes 6: a month starting on a Sunday begins in the last column.
            var fromWeekDay = (int)firstDayOfMonth.DayOfWeek - 1;
            if (fromWeekDay == -1)
            {
                fromWeekDay = 6;
            }

            var daysInMonth = DateTime.DaysInMonth(day.Year, day.Month);

            // Creates the cells on demand if SetView runs before Awake.
            if (dayItems.Count == 0)
            {
                InitDayItems();
            }

            // Must run before RefreshSelected, which finds cells through the _fromWeekDay value
            // set here.
            SetDayItemsNumbers(fromWeekDay, daysInMonth);

            var cultureInfo = LocalizationImpl.Instance.currentCulture;
            var curMonth = day.ToString("MMMM", cultureInfo);

            
            monthBtnLabel.text = $"{curMonth} {day.Year}";

            RefreshSelected();
            // The arrows light up to point toward the selection: prev when the selected day is in
            // an earlier month than the one shown, next when it is in a later one, and neither
            // without a selection.
            prevBtn.SetState(isSelected && ((selectedDay.Year < day.Year) || (selectedDay.Year == day.Year && selectedDay.Month < day.Month)));
            nextBtn.SetState(isSelected && ((selectedDay.Year > day.Year) || (selectedDay.Year == day.Year && selectedDay.Month > day.Month)));
        }

        void RefreshSelected()
        {
            // Previous marks are cleared first, so moving to another month leaves no stale
            // highlight.
            if (todayItem != null)
            {
                todayItem.SetViewState(false, false);
                todayItem = null;
            }
                
            if (selectedItem != null)
            {
                selectedItem.SetViewState(false, false);
                selectedItem = null;
            }

            if (isSameMonth(DateTime.Today, curViewDate))
            {
                todayItem = GetDayItemByDate(DateTime.Today);
                todayItem.SetViewState(today: true, selected: false);
            }
            
            if (isSelected && isSameMonth(selectedDay, curViewDate))
            {
                selectedItem = GetDayItemByDate(selectedDay);
                // When today is also the selected day, both are on one cell, which is given both
                // flags so the stroke isn't lost.
                if (todayItem == selectedItem)
                {
                    todayItem.SetViewState(today: true, selected: true);
                }
                else
                {
                    selectedItem.SetViewState(today: false, selected: true);
                }
            }
        }

        CalendarItemView GetDayItemByDate(DateTime date)
        {
            // Maps a date to its cell, e.g. offset 3 and the 10th give index 12, which is row 1,
            // column 5; only valid for a date in the month last numbered.
            int idx = _fromWeekDay + (date.Day - 1);
            return dayItems[idx];
        }
        
        bool isSameMonth(DateTime a, DateTime b)
        {
            return a.Year == b.Year && a.Month == b.Month;
        }

        void SetDayItemsNumbers(int fromWeekDay, int daysInMonth)
        {
            _fromWeekDay = fromWeekDay;
            
            for (int row = 0; row < WeekRowsCount; row++)
            {
                for (int col = 0; col < DaysInWeekCount; col++)
                {
                    int idx = row * DaysInWeekCount + col;
                    var view = dayItems[idx];
                    // Cells before day 1 get zero or negative numbers and cells past the month end
                    // get numbers beyond it; both are hidden. The worst case, offset 6 plus 31
                    // days, fills 37 cells, so six rows always fit.
                    int dayNum = 1 + idx - fromWeekDay;

                    view.Visible = dayNum >= 1 && dayNum <= daysInMonth;
                    view.SetNum(dayNum);
                }
            }
        }
    }
}
