/*
 * Shows or hides a warning row with a caption and an optional "show" button that runs a
 * caller-supplied action.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection {
    public class EditClashTestPopupWarningElement : MonoBehaviour {
        [SerializeField] private GameObject body;
        [SerializeField] private Text caption;
        [SerializeField] private Button buttonShow;
        [SerializeField] private Text buttonCaption;

        private System.Action buttonShowClickHandler;

        private void Awake() {
            this.buttonShow.onClick.AddListener(OnButtonShow_ClickHandler);
        }

        /// <summary>
        /// An empty or null value hides the body and leaves the old caption text in place. The
        /// handler and the button caption are stored either way, and the button is shown only when
        /// a handler is given.
        /// </summary>
        public void Refresh(string value, string buttonCaption, System.Action onButtonShowClicked) {
            this.buttonShowClickHandler = onButtonShowClicked;
            this.buttonCaption.text = buttonCaption;
            if (string.IsNullOrEmpty(value)) {
                SetIsEnabled(false);
            }
            else {
                SetIsEnabled(true);
                caption.text = value;
            }
            
            buttonShow.gameObject.SetActive(onButtonShowClicked != null);
        }

        public void SetIsEnabled(bool value) {
            body.SetActive(value);
        }

        /// <summary>
        /// Runs the action from the latest Refresh call; nothing happens if that call passed null.
        /// </summary>
        private void OnButtonShow_ClickHandler() {
            this.buttonShowClickHandler?.Invoke();
        }
    }
}
