/*
 * Holds the scene references that ClashingTypePopup reads and drives: captions, dropdowns, the
 * element/geometry radio group, the ignore toggle, the tolerance fields, the video player and the
 * wizard buttons.
 */
using AppProfiler;
using ClashDetection.ClashIssueViewSettings;
using UnityEngine;
using UnityEngine.UI;
using Dropdown = AppProfiler.Dropdown;

namespace ClashDetection {
    public class ClashingTypePopupView : GroupingPopupComponents.PopupBaseView {
        public Text SelectedClashinTypeCaption;
        public Dropdown ClashingTypeDropdown;
        public DropdownButton ClashingTypeDropdownButton;
        public RadioGroup ElementGeometryGroup;
        public ui6.ToggleButton6 IgnoreClashesInTheSameElementsToggle;
        public GameObject HorizontalCaptionObj, VerticalCaptionObj, InputFieldsContainer;
        /// <summary>
        /// Both fields are read back with GetFeets when the tolerance is built; for in-plan types
        /// the popup reads ClearanceInputField instead.
        /// </summary>
        public LinearUnitInputField HorizontalInputField, VerticalInputField;
        public VideoPlayerComponent VideoPlayer;
        public GameObject SurfaceContainer;
        public DropdownButton SurfaceDropdownButton;
        public Text SurfaceDropdownCaption;
        public LinearUnitInputField ClearanceInputField;
        
        /// <summary>
        /// Shown only when the popup is opened in wizard mode.
        /// </summary>
        [Header("Creation wizard")]
        public Button ButtonBack, ButtonNext, ButtonSkipAll;
    }
}
