/*
 * Drives a small checkout bar that shows a test's lock or edit state with an icon, a background, a
 * caption and one action button. Each of the three mode setters chooses which of these parts are
 * visible and stores the action the button should run. The button listener is registered once in
 * Awake and always calls whichever handler the latest mode setter stored. The caption text is
 * refreshed separately from the mode, through RefreshCaption.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using ClashDetection.TestPanel;

namespace ClashDetection
{
    public class CheckoutPanel : MonoBehaviour
    {
        [SerializeField]
        GameObject iconContainer, background;

        [SerializeField]
        Image icon;
        [SerializeField]
        Text caption;
        [SerializeField]
        Button button;
        [SerializeField]
        Text buttonCaption;

        [Space]
        [SerializeField]
        Sprite editSprite, lockSprite;


        /// <summary>
        /// Handler for the current mode; it is replaced on every mode change and may be null, in
        /// which case a click does nothing.
        /// </summary>
        Action buttonClickedHandler;
        private void Awake()
        {
            // A single listener forwards to the stored handler, so switching modes rebinds the
            // action without stacking listeners on the button.
            button.onClick.AddListener(() => buttonClickedHandler?.Invoke());
        }

        #region API

        /// <summary>
        /// New, unsaved test: no background and no icon, and the button shows the Sync caption only
        /// when the user can commit.
        /// </summary>
        public void SetNewTestMode(bool canCommit, Action clickHandler)
        {
            buttonClickedHandler = clickHandler;
            background.SetActive(false);
            if (canCommit)
            {
                button.gameObject.SetActive(true);
                buttonCaption.text = aux.UserText.Sync;
            }
            else
            {
                button.gameObject.SetActive(false);
            }
            iconContainer.SetActive(false);
        }

        /// <summary>
        /// Unlocked test: users with rights see the checkout button, and users without rights see
        /// the lock icon instead, so exactly one of the two is visible.
        /// </summary>
        public void SetUnlockedMode(bool hasRights, Action buttonClickHandler)
        {
            buttonClickedHandler = buttonClickHandler;
            background.SetActive(true);
            button.gameObject.SetActive(hasRights);
            buttonCaption.text = aux.UserText.ClashDetection_ResultsPanel_Checkout;
            icon.sprite = lockSprite;
            iconContainer.SetActive(!hasRights);
        }

        /// <summary>
        /// Locked test: the edit icon appears when the current user holds the lock, otherwise the
        /// lock icon. The background is hidden only when that lock is held from this device, and
        /// only in that same case is the relinquish button shown.
        /// </summary>
        public void SetLockedMode(bool lockedByCurrentUser, bool lockedFromThisDevice, string lockedBy, Action clickHandler)
        {
            buttonClickedHandler = clickHandler;

            iconContainer.SetActive(true);
            if (lockedByCurrentUser)
            {
                icon.sprite = editSprite;
                background.SetActive(!lockedFromThisDevice);
            }
            else
            {
                icon.sprite = lockSprite;
                background.SetActive(true);
            }

            button.gameObject.SetActive(lockedByCurrentUser && lockedFromThisDevice);
	        buttonCaption.text = aux.UserText.ClashTestPanel_ContextMenu_Relinquish;
        }

        public void RefreshCaption(ClashTestDataWrapper clashTest)
        {
            caption.text = ClashDetectionDataHelper.GetAccessStateCheckoutPanelCaption(clashTest);
        }

        #endregion
    }
}
