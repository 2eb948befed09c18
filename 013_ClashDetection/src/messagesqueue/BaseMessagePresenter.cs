/*
 * Base for presenters that show one queued message. It takes the label text from the subclass,
 * measures its height with the prefab's label style and width, and pushes text, date, read state,
 * severity and heights into the bound view. Measuring happens in the constructor and again in
 * RefreshLocale, so height is valid before any view exists. RefreshView reuses the cached
 * labelText and labelHeight rather than recomputing them. Dismiss clicks on the view go back to
 * the message through TriggerDismissCommand.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace messagesqueue
{
    public abstract class BaseMessagePresenter<DATA, VIEW> : Presenter<VIEW>, IMessagePresenter, IDrawableCustomHeight
        where DATA : IMessage
        where VIEW : BaseMessageView
    {
        protected DATA data;

        /// <summary>
        /// Layout measurements are read from the prefab once, at construction, and are not re-read
        /// afterwards.
        /// </summary>
        private float minLabelHeight;
        private float otherElementsHeight;
        private GUIStyle labelGuiStyle;
        private float labelWidth;
        private float labelHeight;
        private string labelText;

        public float height { get; private set; }
        public Severity Severity => data.Severity;
        public Guid Guid => data.Guid;

        public BaseMessagePresenter(DATA data, VIEW prefab) : base(prefab)
        {
            minLabelHeight = prefab.minLabelHeight;
            otherElementsHeight = prefab.otherElementsHeight;
            labelGuiStyle = prefab.GetLabelStyle();
            labelWidth = prefab.GetLabelWidth();

            this.data = data;
            RefreshTextAndHeight();
        }

        /// <summary>
        /// The text and height must be rebuilt before the view refresh, because RefreshView only
        /// reads the cached labelText and labelHeight.
        /// </summary>
        public void RefreshLocale()
        {
            RefreshTextAndHeight();
            RefreshView();
        }

        protected abstract string GetSourceText();

        protected abstract string GetLabelText();

        /// <summary>
        /// Filters on the cached label text, so the regex is tested against what is displayed. NONE
        /// and ALL both mean no severity filter; otherwise the flags are tested bitwise. For
        /// example, flags Warning|Error keep a Warning message and drop an Info one.
        /// </summary>
        public bool MatchFilter(System.Text.RegularExpressions.Regex regex, Severity severityFlags)
        {
            if (!regex.IsMatch(labelText))
            {
                return false;
            }

            if (severityFlags == Severity.NONE || severityFlags == Severity.ALL)
            {
                return true;
            }

            return (data.Severity & severityFlags) != 0;
        }

        public void TriggerDismissCommand()
        {
            data.TriggerDismissCommand();
        }

        protected override void SubscribeForView()
        {
            // The cast makes the null test use Unity's overloaded comparison, so a destroyed view
            // also counts as null.
            if ((UnityEngine.Object)View != null)
            {
                View.OnDismissClick += TriggerDismissCommand;
            }
        }

        protected override void UnsubscribeFromView()
        {
            if ((UnityEngine.Object)View != null)
            {
                View.OnDismissClick -= TriggerDismissCommand;
            }
        }

        protected override void RefreshView()
        {
            if ((UnityEngine.Object)View != null)
            {
                View.SetSourceText(GetSourceText());
                View.SetDateTimeText(GetDateTimeText());
                View.SetIsRead(data.IsRead);
                View.SetSeverity(data.Severity);
                View.SetHeights(labelHeight + otherElementsHeight, labelHeight);
                View.SetMessageText(labelText);
            }
        }

        private string GetDateTimeText()
        {
            var dt = data.Created;
            var timeString = dt.ToLocalTime().ToShortTimeString();
            var DateString = Markers2.GetDateString_ToLocal(dt, false, true);
            return string.Format("{0} {1}", timeString, DateString);
        }

        private void RefreshTextAndHeight()
        {
            labelText = GetLabelText();
            RefreshHeight();
        }

        /// <summary>
        /// Label height is raised to at least minLabelHeight, and the total then adds the fixed
        /// otherElementsHeight. For example, a measured 14 with a minimum of 20 gives 20, and 20 +
        /// 36 gives a height of 56.
        /// </summary>
        private void RefreshHeight()
        {
            GUIContent content = new GUIContent(labelText);
            labelHeight = labelGuiStyle.CalcHeight(content, labelWidth);
            if (labelHeight < minLabelHeight)
            {
                labelHeight = minLabelHeight;
            }

            height = labelHeight + otherElementsHeight;
        }
    }
}
