/*
 * Color sets assigned in the inspector for the date picker: normal, highlight, weekday and weekend
 * pairs, each split into back and text colors.
 */
using UnityEngine;

public class DatePickerColorScheme : MonoBehaviour
{
	[SerializeField] public ColorSet normalBackColors;
	[SerializeField] public ColorSet normalTextColors;
	[SerializeField] public ColorSet highlightBackColors;
	[SerializeField] public ColorSet highlightTextColors;
	[SerializeField] public ColorSet weekdayBackColors;
	[SerializeField] public ColorSet weekdayTextColors;
	[SerializeField] public ColorSet weekendBackColors;
	[SerializeField] public ColorSet weekendTextColors;
}
