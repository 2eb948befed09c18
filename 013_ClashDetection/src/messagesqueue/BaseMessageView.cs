/*
 * Unity view for a single queued message. It exposes the setters a presenter calls to fill in the
 * header labels, message text, severity icon, read colouring and heights, and it reports dismiss
 * clicks through OnDismissClick. It also hands out the message label's style and width, so text
 * height can be measured from the prefab before any instance is laid out.
 */
using System;
using ui.common;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace messagesqueue
{
    public class BaseMessageView : BaseViewIGUI
    {
        /// <summary>
        /// Both values are read by the presenter at construction: the smallest allowed message
        /// label height, and the height of everything in the item other than the message label.
        /// </summary>
        [SerializeField]
        public float minLabelHeight;
        [SerializeField]
        public float otherElementsHeight;

        [Header("Labels")]
        [SerializeField]
        private Element sourceLabel;
        [SerializeField]
        private Element dateLabel;
        [SerializeField]
        private Element messageLabel;

        [Header("Icons")]
        [SerializeField]
        private Element infoIcon;
        [SerializeField]
        private Element successIcon;
        [SerializeField]
        private Element warningIcon;
        [SerializeField]
        private Element errorIcon;

        [Header("Actions")]
        [SerializeField]
        private Element dismissElement;

        [Space]
        [Header("Theme")]
        [SerializeField]
        private Color readedHeaderColor = new Color32(0x3F, 0x3F, 0x3F, 0xFF);
        [SerializeField]
        private Color unreadHeaderColor = new Color32(0x1D, 0x85, 0xED, 0xFF);

        public event Action OnDismissClick;

        /// <summary>
        /// The dismiss handler is attached only here, so a subclass overriding Start must call this
        /// base version or dismiss clicks are never forwarded.
        /// </summary>
        protected virtual void Start()
        {
            dismissElement.clickCallback += DismissElement_clickCallback;
        }

        public void SetDateTimeText(string dateTimeText)
        {
            dateLabel.Title = dateTimeText;
        }

        /// <summary>
        /// Read messages get the grey header colour and unread ones the blue colour, applied to
        /// both the source and the date labels.
        /// </summary>
        public void SetIsRead(bool value)
        {
            sourceLabel.labelColor = dateLabel.labelColor = value ? readedHeaderColor : unreadHeaderColor;
        }

        /// <summary>
        /// A single severity turns on exactly one icon. NONE, or a combined flag value, matches
        /// none of the four, so all icons are turned off.
        /// </summary>
        public void SetSeverity(Severity severity)
        {
            infoIcon.setEnabled(severity == Severity.Info);
            successIcon.setEnabled(severity == Severity.Success);
            warningIcon.setEnabled(severity == Severity.Warning);
            errorIcon.setEnabled(severity == Severity.Error);
        }

        public void SetSourceText(string localizedText)
        {
            sourceLabel.Title = localizedText;
        }

        public void SetMessageText(string localizedText)
        {
            messageLabel.Title = localizedText;
        }

        /// <summary>
        /// totalHeight sizes the whole item container and labelHeight only the message label; the
        /// presenter passes labelHeight plus otherElementsHeight as the first argument.
        /// </summary>
        public void SetHeights(float totalHeight, float labelHeight)
        {
            messageLabel.setHeight(labelHeight);
            thisContainer.setHeight(totalHeight);
        }

        private void DismissElement_clickCallback()
        {
            if (OnDismissClick != null)
            {
                OnDismissClick();
            }
        }

        public GUIStyle GetLabelStyle()
        {
            return messageLabel.Style;
        }

        public float GetLabelWidth()
        {
            return messageLabel.getAbsoluteRectNonScaled().width;
        }
    }
}
