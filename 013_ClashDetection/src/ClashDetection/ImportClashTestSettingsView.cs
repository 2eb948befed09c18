/*
 * Holds scene references for the import-settings popup: the source-test dropdown with its button
 * and caption, a select-all toggle with eleven category toggles, the Next button with its caption,
 * and two title objects, one shown for each mode.
 */
using AppProfiler;
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class ImportClashTestSettingsView : PopupBaseView
	{
		public AppProfiler.Dropdown ClashTestDropdown;
		public DropdownButton ClashTestDropdownButton;
		public Text SelectedClashTestCaption;
		public ToggleButton6 SelectAllToggle;
		public ToggleButton6 ClashTypeToggle;
		public ToggleButton6 LevelsModelToggle;
		public ToggleButton6 GridsModelToggle;
		public ToggleButton6 GroupingAndGroupsNamingToggle;
		public ToggleButton6 ClashNamingToggle;
		public ToggleButton6 MetadataToggle;
		public ToggleButton6 ClashViewIssueScreenshotToggle;
		public ToggleButton6 IssueAutomationToggle;
		public ToggleButton6 ClashTestEditorsToggle;
		public ToggleButton6 IgnoreClashesToggle;
		public ToggleButton6 LabelsToggle;
		public Button ButtonNext;
		public Text ButtonNextCaption;
		public GameObject PopupTitleDefaultMode;
		public GameObject PopupTitleWizardMode;
	}
}
