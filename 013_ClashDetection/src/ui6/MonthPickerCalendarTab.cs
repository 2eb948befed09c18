/*
 * Year view of a date picker with twelve month cells. The prev and next buttons move the shown
 * year, and a click on a month selects the first of that month and reports its year and month. The
 * cells mark the current month and the selection. curViewDate, isSelected and selectedDate hold
 * the state, and RefreshView redraws every cell from them after each change. Month titles follow
 * the active culture and are rebuilt when the language changes.
 */
using System;
using System.Collections.Generic;
using ui6.styles;
using UnityEngine;
using UnityEngine.UI;
using Daltalia.Localization;

namespace ui6 {
	public class MonthPickerCalendarTab : MonoBehaviour, IDatePickerColorSchemeConsumer {

		[SerializeField ]RectTransform     container;
		[SerializeField] ZText             yearLabel;
		[SerializeField] ToggleButton6     prevBtn,     nextBtn;
		[SerializeField] Image         prevBtnIcon, nextBtnIcon;
		[SerializeField] List<DynamicToggleStyleController6> prevNextStyles;

		[SerializeField] RectTransform     monthsContainer;
		[SerializeField] CalendarItemView  monthPrefab;

		public event System.Action<int, int>  OnYearAndMonthSelected;

		List<CalendarItemView>  monthItems = new List<CalendarItemView>();

		DateTime curViewDate;
		bool                         isSelected;
		DateTime selectedDate;


		CalendarItemView todayMonthItem;
		CalendarItemView selectedMonthItem;


		DatePickerColorScheme colorScheme;



		//-------------------------------------------
		public bool Visible 
			{ set => container.gameObject.SetActive(value); }
		


		//-------------------------------------------
		//  INIT
		//-------------------------------------------

		void Awake() {
			LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;

			int numMonths = 12;
			// Month cells are created once, from a pool of twelve, and reused for every year.
			// monthIndex is copied on each pass so each click handler keeps its own 0-based index.
			monthPrefab.CreatePool(numMonths);
			
			var curCulture = LocalizationImpl.Instance.currentCulture;

			for (int i = 0; i < numMonths; i++) {
				var cv = monthPrefab.Spawn<CalendarItemView>( monthsContainer );
				int monthIndex = i;
				cv.OnClick    += ()=>   HandleClickCallback( monthIndex );

				// Only the month part is formatted, as the abbreviated name, so the fixed year
				// does not affect the title.
				var item_date = new DateTime( 2015, monthIndex+1, 1 );
				cv.SetTitle( item_date.ToString("MMM", curCulture) );
				cv.SetViewState( false,false );
				monthItems.Add( cv );
			}

			prevBtn.OnClick.AddListener( PrevBtn_OnClick );
			nextBtn.OnClick.AddListener( NextBtn_OnClick );

			// A scheme applied before Awake found no month cells to colour, so it is applied again
			// now that they exist.
			if( colorScheme != null ) {
				ApplyColorScheme( colorScheme );
			}
		}

		void OnDestroy() {
			LocalizationImpl.Instance.OnLanguageWasChanged -= HandleOnLanguageWasChanged;
		}



		//-------------------------------------------
		//
		//-------------------------------------------

		public void Refresh( DateTime viewDate) {
			// The old selectedDate stays stored but is ignored while isSelected is false.
			isSelected  = false;
			curViewDate = viewDate;

			RefreshView();
		}


		public void Refresh( DateTime viewDate, DateTime selectDate ) {
			isSelected   = true;
			curViewDate  = viewDate;
			selectedDate = selectDate;

			RefreshView();
		}



		public void ApplyColorScheme( DatePickerColorScheme scheme ) {
			colorScheme = scheme;
			RefreshElementsColors();
		}


		//------------------------------------------------
		//  HELPERS
		//------------------------------------------------

		void HandleOnLanguageWasChanged() {
			// Skips the update unless all twelve cells exist.
			if( monthItems.Count != 12 ) { return; }

			var cult = LocalizationImpl.Instance.currentCulture;
			for (int i = 0; i < 12; i++) {
				var item_date = new DateTime( 2015, i+1, 1 );	
				monthItems[i].SetTitle( item_date.ToString("MMM", cult) );
			}
		}


		void PrevBtn_OnClick() {
			curViewDate = curViewDate.AddYears(-1);
			RefreshView();
		}

		void NextBtn_OnClick() {
			curViewDate = curViewDate.AddYears( 1);
			RefreshView();
		}
		
		
		void HandleClickCallback( int monthIndex ) {
			// Example: while 2024 is shown, a click on index 2 selects 1 March 2024, redraws the
			// view, and raises OnYearAndMonthSelected(2024, 3).
			var dateToSelect = new DateTime(curViewDate.Year, monthIndex+1, 1);
			Refresh( curViewDate, dateToSelect );

			OnYearAndMonthSelected?.Invoke( dateToSelect.Year,dateToSelect.Month);
		}



		void RefreshElementsColors() {
			var normalTextColor    = new ColorStyle6.Preset( colorScheme.normalTextColors    );
			var highlightTextColor = new ColorStyle6.Preset( colorScheme.highlightBackColors );

			foreach(var tas in prevNextStyles ) {
				tas.ClearStyles();
				tas.AddColorStyle(new ColorToggleStyle6( prevBtnIcon, normalTextColor,highlightTextColor), false );
				tas.AddColorStyle(new ColorToggleStyle6( nextBtnIcon, normalTextColor,highlightTextColor),  true );
			}

			yearLabel.color = colorScheme.weekdayTextColors.normalColor;

			foreach( var mi in monthItems ) {
				mi.ApplyColorScheme( colorScheme );			
			}
		}


		void RefreshView() {
			yearLabel.text = curViewDate.Year.ToString();

			// Old today and selection marks are cleared first, since the same cells are reused
			// across years.
			if( selectedMonthItem != null ) {
				selectedMonthItem.SetViewState( false,false );
				selectedMonthItem = null;
			}

			if( todayMonthItem != null ) {
				todayMonthItem.SetViewState( false,false );
				todayMonthItem = null;
			}

			if( curViewDate.Year == DateTime.Today.Year ) {
				todayMonthItem = monthItems[DateTime.Today.Month-1];
				todayMonthItem.SetViewState( true,false );
			}


			// As used here, SetViewState's first flag marks today's month and the second marks the
			// selection; a month that is both gets both.
			if( isSelected && curViewDate.Year == selectedDate.Year) {
				selectedMonthItem = monthItems[selectedDate.Month -1];

				if( selectedMonthItem == todayMonthItem ) {
					selectedMonthItem.SetViewState( true,true );
				} else {
					selectedMonthItem.SetViewState( false,true );
				}
			}

			// The arrow buttons are switched on toward the selection. With 2023 selected while
			// 2024 is shown, prev is on and next is off. With no selection, both are off.
			var isPrevEnabled = isSelected && selectedDate.Year  < curViewDate.Year;
			var isNextEnabled = isSelected && selectedDate.Year  > curViewDate.Year;

			prevBtn.SetState( isPrevEnabled );
			nextBtn.SetState( isNextEnabled );
		}
	}
}
