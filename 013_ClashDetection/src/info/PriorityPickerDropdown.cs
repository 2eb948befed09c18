/*
 * Shows a fixed, designer-configured set of priority buttons in a dropdown canvas. Choosing one
 * raises OnUserSelectedPriority with that item's priority, and the reset button raises
 * OnUserSelectedReset. Awake binds buttons, captions and the Escape hotkey. RefreshSelection
 * mirrors the current value onto the toggles, and setting Expanded to true shows the canvas and
 * recomputes its height from the item count. Keyboard input first reaches the hover action list,
 * then the Escape trigger, which collapses the dropdown.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using aux;
using ui.groups_list;
using ui;
using vim;
using ui6;
using Daltalia.Localization;
using ralveto;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    using Marker = vim.Marker;
    public class PriorityPickerDropdown : Dropdown, IInteractableConsumer, IToggleConsumer
    {
        [SerializeField]
        private RectTransform rt;
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private VerticalLayoutGroup itemsLayout;

        [Serializable]
        private class Item
        {
            public vim.Marker.PriorityEnum data;
            public ToggleButton6 toggle;
            public SmartHoverTextButton button;
            public IssuePriorityView view;
        }

        [SerializeField]
        private List<Item> items;

        [SerializeField]
        private int bottomAreaHeight;
        [SerializeField]
        private Button resetBtn;

        public RectTransform RectTransform => rt;

        public event Action<vim.Marker.PriorityEnum> OnUserSelectedPriority;
        public event Action OnUserSelectedReset;

        private void Awake() {
            // Captions are filled now and again on every language change.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            RefreshLocale();

            foreach (var item in items) {
                item.view.Refresh(item.data);

                // The foreach variable is a fresh capture per iteration, so each button reports
                // its own item's priority.
                actionList.Add(item.button, () => OnUserSelectedPriority?.Invoke(item.data));
            }

            resetBtn.onClick.AddListener(() => OnUserSelectedReset?.Invoke());

            InitHotkeys();
        }

        public void RefreshSelection(RefNullable<Marker.PriorityEnum> priority) {
            foreach (var item in items) {
                // A null priority untoggles every item. Otherwise only the item whose data equals
                // the value is toggled.
                var shouldBeToggled = priority != null && priority.Value == item.data;
                item.toggle.SetState(shouldBeToggled);
            }
        }

        private void RefreshLocale() {
            foreach (var item in items) {
                var caption = UserText.GetLocalizedString(MarkersHelper.priorities[item.data].localizationKey);
                item.button.SetCaption(caption);
            }
        }

        private void RefreshHeight() {
            // Height is vertical padding plus one UIElementHeight per item plus the bottom area.
            // For example, with 4 items, 10 padding and a bottomAreaHeight of 40, it is 10 + 4 ×
            // UIElementHeight + 40.
            var height = itemsLayout.padding.vertical;
            height += HelperV5.UIElementHeight * items.Count;
            height += bottomAreaHeight;

            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                base.Expanded = value;
                // The canvas is enabled only while expanded, so the dropdown is shown or hidden
                // together with its state.
                canvas.enabled = value;

                // Height and OnInteracted are refreshed on every set to true, including when the
                // dropdown is already expanded.
                if (value) {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    RefreshHeight();

                    OnInteracted?.Invoke();
                }
            }
        }

        public event Action OnInteracted;

        #region Consumers

        SmartHoverActionList actionList = new SmartHoverActionList();

        private List<TriggerData> triggers;

        public bool IsActive => Expanded;


        private void InitHotkeys()
        {
            triggers = new List<TriggerData>();

            triggers.Add(
                new TriggerData(
                    "Esc",
                    () => Expanded = false,
                    KeyCode.Escape));
        }

        public void Consume(IReusableData inputData)
        {
            actionList.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            actionList.Fill(log);

            TriggerData.Fill(log, triggers);
        }

        #endregion

    }
}
