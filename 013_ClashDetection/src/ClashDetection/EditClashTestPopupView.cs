/*
 * Unity view that holds the references and default colours for the clash test popup; the
 * EditClashTestPopup controller reads and drives these fields.
 */
using ClashDetection.GroupingPopupComponents;
using SearchSetPickerComponent;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class EditClashTestPopupView : PopupBaseView
    {
        public Text TitleCaption;
        public InputField NameInputField;
		public SearchSetPickerComponentController SearchSetPickerA;
		public Image SelectionAColorElement;
		/// <summary>
		/// Colour used for the A swatch when the opened test supplies no customised selection
		/// colour, with its alpha forced opaque by the popup.
		/// </summary>
		public Color SelectionADefaultColor;
		public SearchSetPickerComponentController SearchSetPickerB;
		public Image SelectionBColorElement;
		public Color SelectionBDefaultColor;
		public GameObject EmptyNameErrorMessageObj;
        public Button ViewModeButtonOk;
        public EditClashTestPopupWarningElement WarningElement;
        public ShareSearchSetsPopup ShareSearchSetsPopup;
    }
}
