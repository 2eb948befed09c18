/*
 * Displays one search-set selection: a caption listing the selected sets, a warning icon with
 * tooltip, an edit button and, when the serialized flag allows it, an expand toggle for the
 * caption. Edit clicks are raised with the button's RectTransform. RefreshView sets the caption
 * and warning, and SetInteractable shows or hides the edit button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.IgnoreClashes
{
    public class SearchSetsSelectionComponent : MonoBehaviour
    {
        public struct RefreshData
        {
            public string SelectedSets;
            public string WarningCaption;
        }

        public event Action<RectTransform> OnButtonEditClicked;

        /// <summary>
        /// True while a warning is shown, that is, after RefreshView received a non-empty warning
        /// caption.
        /// </summary>
        public bool HasBrokenSet => warningContent.activeSelf;

        [SerializeField]
        private Button buttonEdit = default;
        [SerializeField]
        private RectTransform buttonEditRT = default;
        [SerializeField]
        private LayoutElement selectedSetsCaptionLayout = default;
        [SerializeField]
        private Text selectedSetsCaption = default;
        [SerializeField]
        private GameObject warningContent = default;
        [SerializeField]
        private StaticTooltip warningTooltip = default;
        [SerializeField]
        private ToggleButton6 expandToggle = default;
        [SerializeField]
        private bool miltipleSetsAvailable = default;

        private void Awake()
        {
            buttonEdit.onClick.AddListener(() =>
            {
                this.OnButtonEditClicked?.Invoke(buttonEditRT);
            });

            // The expand toggle is shown only when the serialized multiple-sets flag is set.
            this.expandToggle.gameObject.SetActive(miltipleSetsAvailable);
            this.expandToggle.OnClick.AddListener(ExpandToggleClickedHandler);
        }

        public void SetInteractable(bool value)
        {
            // Hides the whole edit button instead of disabling it.
            this.buttonEditRT.gameObject.SetActive(value);
        }

        public void RefreshView(RefreshData data)
        {
            this.selectedSetsCaption.text = data.SelectedSets;
            // A null or empty warning hides the warning content.
            warningContent.SetActive(!string.IsNullOrEmpty(data.WarningCaption));
            warningTooltip.SetText(data.WarningCaption);
        }

        private void ExpandToggleClickedHandler()
        {
            this.expandToggle.SetState(!expandToggle.IsOn.Value);
            // A preferred height of -1 means a LayoutElement sets no preferred height, so the
            // expanded caption grows with its text; collapsed, it is held to its minimum height.
            this.selectedSetsCaptionLayout.preferredHeight = expandToggle.IsOn.Value ? -1 : selectedSetsCaptionLayout.minHeight;
        }
    }
}
