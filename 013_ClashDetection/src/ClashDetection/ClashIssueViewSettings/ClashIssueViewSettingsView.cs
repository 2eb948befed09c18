/*
 * Holds serialized references to the settings popup's widgets and its warning sprite. The popup
 * controller reads and writes them; there is no logic here.
 */
using AppProfiler;
using ClashDetection.GroupingPopupComponents;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashIssueViewSettings
{
    public class ClashIssueViewSettingsView : PopupBaseView
    {
        [Space]
        public SelectColorRowElement SelectionA;
        public SelectColorRowElement SelectionB;
        public SelectColorRowElement ResolvedIgnored;
        public Slider DefaultZoomFactorSlider;
        public DefaultBoxSizeField BoxSizeField;

        [Header("Issue settings")]
        public Button AppearanceWarningIcon;
        /// <summary>
        /// Used only for the appearance template list.
        /// </summary>
        public AppProfiler.Dropdown AppearanceDropdown;
        /// <summary>
        /// Shared by the clash colors, screenshot update and viewpoint update buttons, each of
        /// which refills it before it opens.
        /// </summary>
        public AppProfiler.Dropdown ContextMenu;
        public DropdownButton AppearanceDropdownButton;
        public DropdownButton ClashColorsDropdownButton;
        public Text SelectedAppearanceCaption;
        public Text SelectedClashColorCaption;
        public RadioGroup IsolationRadiogroup;
        public ToggleButton6 ToggleButtonTransparentA;
        public ToggleButton6 ToggleButtonTransparentB;
        public ToggleButton6 ApplySectionBoxCheckbox;
        public ToggleButton6 ShowGidsCheckbox;
        public DropdownButton UpdateScreenshotsDropdownButton;
        public Text SelectedUpdateScreenshotsCaption;
        public DropdownButton UpdateViewpointDropdownButton;
        public Text SelectedUpdateViewpointsCaption;

        [Header("Resources")]
        public Sprite WarningIcon;
    }
}
