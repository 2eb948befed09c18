/*
 * Fills an A/B radio group with four captions: the localized element and geometry words, each
 * followed by A and then by B.
 */
using aux;
using ClashDetection.GroupingPopupComponents.SelectionAB;

namespace ClashDetection
{
	public static class GroupingPopupHelper
	{
		public static void FillRadioGroupAsABSelectionGroup(SelectionABRadioGroupController group)
		{
			var element = UserText.ClashDetection_GroupingPopups_Element;
			var geometry = UserText.ClashDetection_GroupingPopups_Geometry;
			group.SetOptions(element + " A", element + " B", geometry + " A", geometry + " B");
		}
	}
}
