/*
 * Unity view for a warning banner with an optional lock icon and checkout button. The whole object
 * is shown only when there is a caption, and the button raises OnCheckoutClick.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class WarningInfo : MonoBehaviour, IRefreshableBy<WarningInfo.RefreshData>
    {
        [SerializeField] private ZText warningLabel;
        [SerializeField] private RectTransform warningIconHolder;
        [SerializeField] private Button checkoutBtn;

        public struct RefreshData
        {
            public string warningCaption;
            public bool isLocked;
            public bool isCheckoutAvailable;
        }

        public event System.Action OnCheckoutClick;
        
        public bool Visible
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }

        private void Awake()
        {
            // The listener is added once in Awake and invokes whatever subscribers exist at click
            // time; with none, the click does nothing.
            checkoutBtn.onClick.AddListener(() => { OnCheckoutClick?.Invoke(); });
        }

        public void Refresh(RefreshData refreshData)
        {
            // A null or empty caption hides the banner. The label, lock icon and button states are
            // still set while it is hidden.
            Visible = !string.IsNullOrEmpty(refreshData.warningCaption);
            warningLabel.text = refreshData.warningCaption;

            warningIconHolder.gameObject.SetActive(refreshData.isLocked);
            checkoutBtn.gameObject.SetActive(refreshData.isCheckoutAvailable);
        }
    }
}
