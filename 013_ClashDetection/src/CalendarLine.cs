/*
 * Holds a row of calendar digits and passes a color scheme to each one. A null list is skipped.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CalendarLine : MonoBehaviour, IDatePickerColorSchemeConsumer {
	[SerializeField] public List<CalendarDigit> nums;

	public void ApplyColorScheme(DatePickerColorScheme scheme)
	{
		if (nums != null)
		{
			foreach(var calendarDigit in nums)
			{
				calendarDigit.ApplyColorScheme(scheme);
			}
		}
	}
}
