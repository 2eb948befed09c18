/*
 * Dropdown listing one toggle button per table column. Awake builds the buttons from
 * HeadersBuilderHelper.GetData, which loads the saved layout on first use. Each click raises
 * OnColumnClicked with the header type but does not toggle the button itself, so the owner must
 * call SetIsColumnEnabled to update it. Height is computed on the first expansion after building;
 * width is recomputed on each expansion and after a language change.
 */
using System;
using ClashDetection.ResultsPanel;
using ui6;
using UnityEngine;
using Daltalia.Localization;

namespace ClashDetection.TestPanel
{
    public class TestPanelColumnSwitcherDropdown : DropdownWithCanvas
    {
        public event Action<eHeaderType> OnColumnClicked;
        
        [Header("ColumnSwitcher")]
        [SerializeField] private ToggleableSmartHoverButton buttonPrefab;

        [SerializeField] private RectTransform bodyRT;
        [SerializeField] private RectTransform content;
        [SerializeField] private RectTransform container;

        private bool isHeightDirty;
        private const float addHeightOffset = 12f;
        private ToggleableSmartHoverButton[] buttons;
        private Action changedLanguageHandler;
        private SmartHoverActionList actionList;

        public bool IsActive => Expanded;
        
        /// <summary>
        /// Opening refreshes the height once after the list is built and the width every time;
        /// closing only passes the value to the base.
        /// </summary>
        public override bool Expanded {
            get => base.Expanded;
            set {
                base.Expanded = value;
                if (value)
                {
                    if (isHeightDirty)
                    {
                        isHeightDirty = false;
                        RefreshHeight();
                    }
                    RefreshWidth();
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();

            actionList = new SmartHoverActionList();
            
            BuildButtonList();

            LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
        }

        private void OnDestroy()
        {
            // Unsubscribes so the language-change event no longer calls into this destroyed
            // dropdown.
            LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
        }
        
        public void SetIsColumnEnabled(eHeaderType type, bool value)
        {
            var index = (int)type;
            // Buttons are stored at their enum value's index, so a type's index finds its button;
            // out-of-range types are ignored.
            if (index >= 0 && index < buttons.Length)
            {
                buttons[index].SetIsToggled(value);
            }
        }
        
        private void BuildButtonList()
        {
            var enumSize = 19;
            buttonPrefab.CreatePool(enumSize);
            buttons = new ToggleableSmartHoverButton[enumSize];
            for (int i = 0; i < enumSize; i++)
            {
                var headerData = HeadersBuilderHelper.GetData((eHeaderType) i);

                var btn = buttonPrefab.Spawn(content);
                btn.SetCaption(headerData.Type.GetCaption());

                // btn and headerData are declared inside the loop, so each handler re-captions its
                // own button when the language changes.
                changedLanguageHandler += () => { btn.SetCaption(headerData.Type.GetCaption()); };
                btn.SetIsToggled(headerData.IsEnabled);
                actionList.Add(btn, () => { OnDropdownbuttonClicked(btn, headerData.Type); });

                buttons[i] = btn;
            }

            isHeightDirty = true;
        }

        private void RefreshHeight()
        {
            // Content height plus 12, capped at the container: 200 of content gives 212, while 300
            // in a 250 container gives 250.
            var height = Mathf.Min(content.rect.height + addHeightOffset, container.rect.height);
            bodyRT.sizeDelta = new Vector2(bodyRT.sizeDelta.x, height);
        }

        private void OnDropdownbuttonClicked(ToggleableSmartHoverButton button, eHeaderType type)
        {
            OnColumnClicked?.Invoke(type);
        }

        private void RefreshWidth()
        {
            // Width is the widest caption plus 54: a 120-wide caption gives 174.
            var offset = 30f + 24f;

            var width = 0f;
            
            foreach (var btn in buttons)
            {
                width = Mathf.Max(HelperV5.CalculateCaptionWidth(btn.Label, btn.Caption), width);    
            }

            width += offset;
            
            bodyRT.sizeDelta = new Vector2(width, bodyRT.sizeDelta.y);
        }

        private void LanguageChangedHandler()
        {
            changedLanguageHandler?.Invoke();
            
            RefreshWidth();
        }
    }
}
