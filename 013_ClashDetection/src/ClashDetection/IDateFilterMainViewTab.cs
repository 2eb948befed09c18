/*
 * Date-filter tab view that shows rules through its IDateFilterRuleView overloads and raises
 * events for a chosen rule, an invalid choice, calendar requests and height changes.
 */
using System;
using Date.Filter;

namespace ClashDetection
{
	public interface IDateFilterMainViewTab : IDateFilterRuleView
	{
		event       Action                           OnInvalidRuleSelected;
		event       Action<IDateFilterRule>          OnRuleSelected;
		event       Action<DateTime?>                OnCalendarCalled;
		event       Action<float>                    OnHeightUpdated;

		float       Height { get; }

		/// <summary>
		/// Nullable, so a calendar result with no date can be passed back.
		/// </summary>
		void        PassDateFromCalendar             ( DateTime? dateTimeMaybe );
		void        Clear                            ( );
		void        Show                             ( );
		void        Hide                             ( );
	}
}
