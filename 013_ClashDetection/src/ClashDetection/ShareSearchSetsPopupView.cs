/*
 * Holds the serialized references to the UI controls of the search-set sharing popup: the option
 * radio group, the buttons that may be disabled, the folder picker and the new folder name field.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	// View of the popup for sharing search sets
	public class ShareSearchSetsPopupView : GroupingPopupComponents.PopupBaseView
	{
		[Header("Share search set popup")]

		public ClashIssueViewSettings.RadioGroup RadioGroup;
		public GroupingPopupComponents.SelectionAB.RadioGroupButton ShareParentFolderRadioButton;
		public GroupingPopupComponents.SelectionAB.RadioGroupButton MoveToExistShareFolderRadioButton;
		public AppProfiler.DropdownButton SelectExistFolderButton;
		public Text SelectedFolderName;
		public AppProfiler.Dropdown SelectionFolderDropdown;
		public InputField NewFolderNameInputFolder;
	}
}
