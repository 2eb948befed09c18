/*
 * Expands and collapses a snapshot preview panel by animating the container height over 0.3
 * seconds, to 233 when opened and to 48 when hidden. The show and hide buttons swap visibility so
 * only the one that applies is enabled. Each height step refreshes the parent rect and raises
 * heightChanged so listeners can lay out again.
 */
using markup;
using System;
using System.Collections;
using UnityEngine;

namespace info
{
    [RequireComponent(typeof(iGUI.iGUIElement))]
    public class MarkerInfoPreview : MonoBehaviour
    {
        /// <summary>
        /// Filled in Awake from the iGUIElement that RequireComponent puts on the same object.
        /// </summary>
        [NonSerialized]
        public iGUI.iGUIElement container;

        [SerializeField]
        private iGUIElementController showButton;
        [SerializeField]
        private iGUIElementController hideButton;
        [SerializeField]
        private MarkerSnapshotPreview preview;

        private Coroutine anim;
        public event Action heightChanged;

        public void Refresh(vim.Marker marker)
        {
        }

        private void Awake()
        {
            container = GetComponent<iGUI.iGUIElement>();

            showButton.clickCallback2 += OnShowClicked;
            hideButton.clickCallback2 += OnHideClicked;
        }

        private void OnShowClicked()
        {
            Open();
        }

        private void OnHideClicked()
        {
            Hide();
        }

        private void ToggleView(bool showHideButton)
        {
            showButton.container.setEnabled(!showHideButton);
            hideButton.container.setEnabled(showHideButton);
        }

        private void Open()
        {
            // Stopping the running coroutine first keeps an opening and a hiding animation from
            // setting the height at the same time.
            StopAnimation();
            ToggleView(true);

            anim = StartCoroutine(AnimateCropHeight(233f));
        }

        private void Hide()
        {
            StopAnimation();
            ToggleView(false);
            anim = StartCoroutine(AnimateCropHeight(48f));
        }

        private void StopAnimation()
        {
            if (anim != null)
            {
                StopCoroutine(anim);
            }
        }

        private IEnumerator AnimateCropHeight(float heightTo)
        {
            float time = 0.3f;

            float heightFrom = container.positionAndSize.height;
            // Progress is 1 - timeLeft/0.3. For example, after 0.15 s progress is 0.5, so the
            // height is halfway from the start height to the target.
            for (float timeLeft = time; timeLeft >= 0; timeLeft -= Time.deltaTime)
            {
                SetHeight(Mathf.Lerp(heightFrom, heightTo, 1 - timeLeft / time));
                yield return new WaitForEndOfFrame();
            }

            // The loop stops once timeLeft drops below zero, usually before progress reaches
            // exactly 1, so the exact target height is set once more here.
            SetHeight(heightTo);
        }

        private void SetHeight(float h)
        {
            container.setHeight(h);
            container.container.refreshRect();

            if (heightChanged != null) heightChanged();
        }
    }
}
