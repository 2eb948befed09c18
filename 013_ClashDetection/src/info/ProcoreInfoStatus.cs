/*
 * Displays an issue's status caption in a given colour, optionally with a number shown as a
 * clickable button before or after the caption. Refresh stores the URL that both buttons open and
 * enables at most one of them. When a number is shown, it also narrows the caption's width limit
 * to make room for it.
 */
using aux;
using iGUI;
using info;
using markup;
using UnityEngine;
using ui.common;
using Daltalia.Localization;

namespace info
{
    public class ProcoreInfoStatus : MonoBehaviour, IRefreshableBy<ProcoreInfoStatus.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public Color statusColor;
            public string statusCaption;
            public string numberCaption;
            public string url;
            public bool isNumberBeforeCaption;
        }
        /// <summary>
        /// Width limits for the status caption: the full 232 when no number is shown, and half of
        /// that (116) when a number button shares the row.
        /// </summary>
        private const int MAX_WIDTH = 232;
        private const int HALF_WIDTH = 116;

        [SerializeField] private iGUIElement container = null;
        [SerializeField] private Element status = null;
        [SerializeField] private Element beforeStatusUrlButton = null;
        [SerializeField] private Element afterStatusUrlButton = null;

        [SerializeField] private TitleWidthChanger statusWidthChanger = null;

        private string lastRefreshedUrl;

        private void Start()
        {
            beforeStatusUrlButton.clickCallback += HandleUrlButtonClick;
            afterStatusUrlButton.clickCallback += HandleUrlButtonClick;
        }

        /// <summary>
        /// Shared by both number buttons; an empty or null URL makes the click do nothing.
        /// </summary>
        private void HandleUrlButtonClick()
        {
            if (!string.IsNullOrEmpty(lastRefreshedUrl))
            {
                UnityHelpers.OpenURL(lastRefreshedUrl);
            }
        }

        public void Refresh(RefreshData data)
        {
            lastRefreshedUrl = data.url;
            status.Title = data.statusCaption;

            bool hasNumber = !string.IsNullOrEmpty(data.numberCaption);
            beforeStatusUrlButton.Title = data.numberCaption;
            afterStatusUrlButton.Title = data.numberCaption;
            // When a number exists, exactly one button is enabled, chosen by
            // isNumberBeforeCaption; with no number both buttons are hidden.
            beforeStatusUrlButton.enabled = hasNumber && data.isNumberBeforeCaption;
            afterStatusUrlButton.enabled = hasNumber && !data.isNumberBeforeCaption;
            statusWidthChanger.SetMaxWidth(hasNumber ? HALF_WIDTH : MAX_WIDTH);

            status.Style.normal.textColor = data.statusColor;
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void IClearable.Clear()
        {
        }

    }
}
