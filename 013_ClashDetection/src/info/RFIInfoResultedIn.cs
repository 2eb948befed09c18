/*
 * Shows a single button captioned with RefreshData.caption that passes RefreshData.url to
 * UnityHelpers.OpenURL when clicked. Refresh only records the URL and the caption, and an empty
 * URL turns the click into a no-op.
 */
using aux;
using iGUI;
using static info.MarkerInfoGuiElements;
using UnityEngine;
using ui.common;

namespace info
{
    public class RFIInfoResultedIn : MonoBehaviour, IRefreshableBy<RFIInfoResultedIn.RefreshData>, IChangeVisible, IClearable
    {
        [SerializeField] private iGUIElement container = null;
        [SerializeField] private Element goToUrlButton = null;

        private string lastRefreshedUrl;

        public struct RefreshData
        {
            public string caption;
            public string url;
        }
        private void Start()
        {
            goToUrlButton.clickCallback += HandleUrlButtonClick;
        }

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
            goToUrlButton.Title = data.caption;
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        /// <summary>
        /// Nothing to release here, because the button handler is wired once in Start and reads the
        /// URL kept from the last refresh.
        /// </summary>
        void IClearable.Clear()
        {
        }
    }
}
