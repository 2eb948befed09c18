/*
 * The view of one automation action row. It shows or hides its holder, holds the "then" and
 * "otherwise" role labels, the type picker and the create-issue area, and passes a reduced width
 * down to the create-issue view.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced {
    public class AdvancedAutomationActionView : MonoBehaviour {
        [SerializeField] GameObject holder = default;
        [SerializeField] VerticalLayoutGroup selfLayout = default;

        [SerializeField] public GameObject thenLabelHolder = default;
        [SerializeField] public GameObject otherwiseLabelHolder = default;

        [SerializeField] public ActionTypePickerDropdown actionTypePicker = default;
        [SerializeField] VerticalLayoutGroup createIssueAreaLayout = default;
        [SerializeField] public CreateIssueActionView createIssueActionView = default;

        public bool Visible {
            get { return holder.activeSelf; }
            set { holder.SetActive(value); }
        }

        public void SetTotalAvailableWidth(float totalAvailableWidth) {
            // Both layouts' horizontal padding is subtracted, e.g. 400 total with paddings 20 and
            // 10 gives 370 for the create-issue view.
            float availableWidth = totalAvailableWidth 
                - (selfLayout.padding.horizontal + createIssueAreaLayout.padding.horizontal);
            createIssueActionView.SetTotalAvailableWidth(availableWidth);
        }
    }
}
