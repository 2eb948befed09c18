/*
 * Unity component for one condition row. Awake turns its button clicks into argument-free events,
 * and Refresh applies a RefreshData snapshot that the controller builds. The view keeps no
 * condition state of its own: the controller uses the picker and logical view fields directly and
 * subscribes to the events.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationConditionView : MonoBehaviour
    {
        [SerializeField] private RectTransform holder;
        [SerializeField] public ConditionTypePickerDropdown conditionTypePicker;
        [SerializeField] public LogicalView logicalView;
        [SerializeField] private Button addBtn;
        [SerializeField] private Button removeBtn;
        [SerializeField] private ZText searchSetsLabel;
        [SerializeField] private LayoutElement searchSetsLabelLayout;
        [SerializeField] private RectTransform searchSetEditHolder;
        [SerializeField] private ToggleButton6 searchSetEditBtn;
        [SerializeField] private GameObject searchSetWarningHolder;
        [SerializeField] private StaticTooltip searchSetWarningTooltip;
        [SerializeField] private ToggleButton6 searchSetExpandBtn;

        public event Action OnAddConditionRequested;
        public event Action OnRemoveConditionRequested;
        public event Action OnEditConditionSearchSetsRequsted;
        public event Action OnToggleExpandedView;

        public RectTransform RectTransform => holder;
        /// <summary>
        /// Used by the controller as the anchor for the search set editor.
        /// </summary>
        public RectTransform EditBtnTransform => searchSetEditHolder;

        private void Awake()
        {
            addBtn.onClick.AddListener(() =>
            {
                OnAddConditionRequested?.Invoke();
            });

            removeBtn.onClick.AddListener(() =>
            {
                OnRemoveConditionRequested?.Invoke();
            });

            searchSetEditBtn.OnClick.AddListener(() =>
            {
                OnEditConditionSearchSetsRequsted?.Invoke();
            });

            searchSetExpandBtn.OnClick.AddListener(() =>
            {
                OnToggleExpandedView?.Invoke();
            });
        }

        public void Refresh(RefreshData refreshData)
        {
            searchSetsLabel.text = refreshData.selectedSetsCaption;
            // Expanded sets preferredHeight to -1, which turns the preferred height off in Unity
            // layout so the label takes the size of its text. Collapsed clamps it to minHeight.
            searchSetsLabelLayout.preferredHeight = refreshData.isExpanded ? -1 : searchSetsLabelLayout.minHeight;

            // View-only mode hides add, remove and edit, whatever the other flags say.
            addBtn.gameObject.SetActive(!refreshData.isViewOnly && refreshData.isAddAllowed);
            removeBtn.gameObject.SetActive(!refreshData.isViewOnly && refreshData.isRemoveAllowed);
            searchSetEditBtn.gameObject.SetActive(!refreshData.isViewOnly);

            // The warning is shown only for a non-empty caption, but the tooltip text is set even
            // when the caption is null or empty.
            searchSetWarningHolder.SetActive(!string.IsNullOrEmpty(refreshData.warningCaption));
            searchSetWarningTooltip.SetText(refreshData.warningCaption);
        }

        /// <summary>
        /// Snapshot of what the row shows, filled in by the controller's RefreshView.
        /// </summary>
        public struct RefreshData
        {
            public string selectedSetsCaption;
            public string warningCaption;
            public bool isExpanded;
            public bool isViewOnly;
            public bool isAddAllowed;
            public bool isRemoveAllowed;
        }
    }
}
