/*
 * Drives the small status icon for the message queue. It shows one icon for the highest unread
 * severity, a separate active icon while the queue dialog is visible, and bobs the icon when an
 * unread message arrives. It listens to MessagesQueue's HighestUnreadSeverity and OnMessageAdded
 * and to MessagesQueueViewLogic's visibility, and clicking the container opens the dialog. The
 * animation runs as a coroutine guarded by the animating flag; when it ends, it restores the icon
 * for the stored highest severity.
 */
using aux;
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace messagesqueue
{
    public class MessagesNotifier : MonoBehaviour
    {
        [SerializeField]
        private ui.common.Element container = null;
        [SerializeField]
        private ui.common.Element emptyElement = null;
        [SerializeField]
        private ui.common.Element activeElement = null;
        [SerializeField]
        private ui.common.Element infoElement = null;
        [SerializeField]
        private ui.common.Element successElement = null;
        [SerializeField]
        private ui.common.Element warningElement = null;
        [SerializeField]
        private ui.common.Element errorElement = null;

        [Header("Animation configuration")]
        [SerializeField]
        private ui.common.Element animationHolder = null;
        [SerializeField]
        float animDuration = 4f;
        [SerializeField]
        float min = -5f;
        [SerializeField]
        float max = 4f;
        [SerializeField]
        int rounds = 8;

        MessagesQueue controller;
        MessagesQueueViewLogic presenter = new MessagesQueueViewLogic();

        private bool isViewVisible => presenter.IsViewVisibleProp.Value;
        private float startY;
        private bool animating;
        private Severity highestSeverity;

        private void Start()
        {
            controller = LSingleton<MessagesQueue>.Instance;

            controller.HighestUnreadSeverity.OnChanged += v => RefreshView(); ;
            controller.OnMessageAdded += RefreshLastMessage;

            presenter.IsViewVisibleProp.OnChanged += v => RefreshView(); ;

            // The rest position is captured before any animation runs and is used to reset the
            // holder when an animation ends.
            startY = container.positionAndSize.y;
            RefreshView();
            container.clickCallback += ShowMessagesQueueDialog;
        }

        private void RefreshView()
        {
            highestSeverity = controller.HighestUnreadSeverity.Value;
            RefreshSelectedIcon(highestSeverity, false);
        }

        private void ShowMessagesQueueDialog()
        {
            presenter.ShowView();
        }

        /// <summary>
        /// Shows the new message's severity at once, even when it is lower than the highest unread
        /// one; the icon for the stored highestSeverity comes back when the animation ends.
        /// </summary>
        private void RefreshLastMessage(IMessage msg)
        {
            if (!msg.IsRead)
            {
                var severity = msg.Severity;
                RefreshSelectedIcon(severity, true);
            }
        }

        private void RefreshSelectedIcon(Severity severity, bool withAnimation)
        {
            // While the dialog is open only the active icon shows; otherwise only the icon equal
            // to severity shows.
            activeElement.enabled = isViewVisible;
            emptyElement.enabled = !isViewVisible && severity == Severity.NONE;
            infoElement.enabled = !isViewVisible && severity == Severity.Info;
            successElement.enabled = !isViewVisible && severity == Severity.Success;
            warningElement.enabled = !isViewVisible && severity == Severity.Warning;
            errorElement.enabled = !isViewVisible && severity == Severity.Error;

            if (withAnimation && severity != Severity.NONE)
            {
                StartAnimation();
            }
        }

        private void StartAnimation()
        {
            // A message arriving mid-animation neither restarts the animation nor starts a second
            // coroutine.
            if (animating)
            {
                return;
            }

            animating = true;
            StartCoroutine(AnimationCoroutine());
        }

        private IEnumerator AnimationCoroutine()
        {
            var dt = DateTime.Now;
            var dtEnd = dt.AddSeconds(animDuration);
            // With the defaults of 4 seconds and 8 rounds, each round lasts 0.5 s, and t starts a
            // quarter round in, at 0.125 s.
            float roundDuration = (float)(dtEnd - dt).TotalSeconds / rounds;
            float t = roundDuration / 4;

            // Ends at the wall-clock end time, or as soon as the dialog becomes visible.
            while (DateTime.Now <= dtEnd && !isViewVisible)
            {
                // PingPong over half a round gives 0 to 0.25 s. Scaling by 2/roundDuration maps
                // that to 0..1 and then onto min..max, so y runs from -5 to 4 and back once per
                // round. The starting t of 0.125 gives 0.5 and y = -0.5, the midpoint.
                var y = Mathf.PingPong(t, roundDuration / 2) * (2 / roundDuration) * (max - min) + min;
                animationHolder.setY(y);
                t += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            animationHolder.setY(startY);
            animating = false;
            RefreshSelectedIcon(highestSeverity, false);
        }
    }
}
