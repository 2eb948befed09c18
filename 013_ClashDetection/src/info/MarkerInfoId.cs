/*
 * Fills the ID area of a marker info panel from a RefreshData snapshot: the ID label, the
 * new/offline badges and an RFI link icon. Refresh updates the three blocks in turn and then
 * refreshes the container rect once, so the layout reflects what was enabled or hidden. Most
 * elements show only when IsOneItem is true. For several items just the multiple label remains.
 * Clicking the RFI icon opens the URL kept from the latest Refresh.
 */
using iGUI;
using UnityEngine;
using ui.common;

namespace info
{
    public class MarkerInfoId : MonoBehaviour, IRefreshableBy<MarkerInfoId.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public bool IsOneItem;
            public int Id;
            public bool IsOneItemLocal;
            public bool IsNew;
            public bool IsOffline;
            public string url;
        }

        [SerializeField]
        private iGUIElement container;

        [Header("ID labels")]
        [SerializeField]
        private Element labelBlock;
        [SerializeField]
        private Element idLabel;
        [SerializeField]
        private Element numLabel;
        [SerializeField]
        private iGUILabel multipleLabel;

        [Header("New/Offline labels")]
        [SerializeField]
        private Element newOfflineBlock;
        [SerializeField]
        private iGUIElement newElem;
        [SerializeField]
        private iGUIElement offlineElem;

        [Header("Procore")]
        [SerializeField]
        private Element rfiIcon;
        /// <summary>
        /// RefreshRFI sets this to the URL only when the icon is enabled and to null otherwise, so
        /// a click after a refresh without a URL does nothing.
        /// </summary>
        private string lastRefreshedRFIUrl;

        void IClearable.Clear()
        {
        }
        
        public void Start()
        {
            rfiIcon.clickCallback += HandleRFIIconClick;
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        public void Refresh(RefreshData data)
        {
            RefreshIdLabelsBlock(data);
            RefreshNewOfflineBlock(data);
            RefreshRFI(data);

            container.refreshRect();
        }

        private void RefreshIdLabelsBlock(RefreshData data)
        {
            bool isOneItem = data.IsOneItem;
            numLabel.setEnabled(isOneItem);
            multipleLabel.setEnabled(!isOneItem);

            // For a single local item, the local text shows with an empty number. Other items show
            // "ID" and a number prefixed by the project abbreviation when there is one. For
            // example, abbreviation "AB" and Id 42 give "AB-42", while no loaded project or an
            // empty abbreviation gives "42".
            if (isOneItem)
            {
                if (data.IsOneItemLocal)
                {
                    idLabel.Title = aux.UserText.Local;
                    numLabel.Title = "";
                }
                else
                {
                    idLabel.Title = "ID";
                    string abbreviate = LoadedProject.Instance != null ? LoadedProject.Instance.GetAbbreviate() : string.Empty;
                    numLabel.Title = string.IsNullOrEmpty(abbreviate) ? (data.Id).ToString() : string.Format("{0}-{1}", abbreviate, data.Id);
                }
            }
            else
            {
                idLabel.label.text = "ID";
            }
        }

        private void RefreshNewOfflineBlock(RefreshData data)
        {
            // The block shows only for a single item that is new or offline, and each badge only
            // when its own flag is set.
            newOfflineBlock.setEnabled(data.IsOneItem && (data.IsNew || data.IsOffline));
            newElem.setEnabled(data.IsOneItem && data.IsNew);
            offlineElem.setEnabled(data.IsOneItem && data.IsOffline);
        }

        private void RefreshRFI(RefreshData data)
        {
            bool isActive = data.IsOneItem && !string.IsNullOrEmpty(data.url);
            lastRefreshedRFIUrl = isActive ? data.url : null;
            rfiIcon.setEnabled(isActive);
        }

        /// <summary>
        /// Subscribed in Start. The URL check makes a click do nothing when the last refresh hid
        /// the icon.
        /// </summary>
        private void HandleRFIIconClick()
        {
            if (!string.IsNullOrEmpty(lastRefreshedRFIUrl))
            {
                aux.UnityHelpers.OpenURL(lastRefreshedRFIUrl);
            }
        }
    }
}
