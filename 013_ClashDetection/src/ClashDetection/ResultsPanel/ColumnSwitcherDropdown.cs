/*
 * Drop-down listing one toggle button per column header type, used to switch columns on and off.
 * Awake builds the buttons from a pool and indexes them by the header type's numeric value. Each
 * click only raises OnColumnClicked with that type, and toggle states are read again from
 * HeadersBuilderHelper every time the list is expanded. Height and width are recomputed on
 * expansion only when their dirty flags are set, and a language change re-captions every button
 * and resizes the width.
 */
using System;
using ui6;
using UnityEngine;
using Daltalia.Localization;

namespace ClashDetection.ResultsPanel
{
    public class ColumnSwitcherDropdown : DropdownWithCanvas
    {
        [Header("ColumnSwitcher")]
        [SerializeField] private ToggleableSmartHoverButton buttonPrefab;
        [SerializeField] private RectTransform bodyRT;
        [SerializeField] private RectTransform content;
        [SerializeField] private RectTransform container;

        bool isHeightDirty;
        bool isWidthDirty;

        /// <summary>
        /// Extra height added to the content height before the container's height caps it.
        /// </summary>
        const float addHeightOffset = 12f;

        public event Action<eHeaderType> OnColumnClicked;

        ToggleableSmartHoverButton[] buttons;

        SmartHoverActionList actionList;

        /// <summary>
        /// Collects one re-caption closure per button in BuildButtonList, so a language change
        /// updates all captions in one invocation.
        /// </summary>
        Action changedLanguageHandler;
        public bool IsActive { get { return Expanded; } }

        public override bool Expanded
        {
            get { return base.Expanded; }
            set
            {
                base.Expanded = value;
                // Opening refreshes the toggle states every time, but height and width only when
                // marked dirty: height once after the buttons are built, and width once after
                // Awake.
                if(value)
                {
                    RefreshTogglesState();
                    if(isHeightDirty)
                    {
                        isHeightDirty = false;
                        RefreshHeight();
                    }
                    if(isWidthDirty)
                    {
                        isWidthDirty = false;
                        RefreshWidth();
                    }
                }
            }
        }
        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            isWidthDirty = true;
            // Subscribed in Awake and unsubscribed in OnDestroy.
            LocalizationImpl.Instance.OnLanguageWasChanged += LanguageChangedHandler;
        }

        void OnDestroy()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged -= LanguageChangedHandler;
        }

        public void SetIsColumnEnabled(eHeaderType type, bool value)
        {
            int index = (int)type;
            // Types outside the built range, such as EnumLength itself, are ignored.
            if (index >= 0 && index < buttons.Length)
            {
                buttons[index].SetIsToggled(value);
            }
        }

        void BuildButtonList()
        {
            int len = (int)eHeaderType.EnumLength;
            buttonPrefab.CreatePool(len);
            buttons = new ToggleableSmartHoverButton[len];

            for (int i = 0; i < len; i++)
            {
                var data = HeadersBuilderHelper.GetData((eHeaderType)i);
                var btn = buttonPrefab.Spawn(content);
                btn.SetCaption(HeadersBuilderHelper.GetCaption(data.Type));
                // btn and data are declared inside the loop, so each closure captures its own
                // button and type.
                changedLanguageHandler += () => { btn.SetCaption(HeadersBuilderHelper.GetCaption(data.Type)); };
                btn.SetIsToggled(data.IsEnabled);               
                actionList.Add(btn, () => OnDropdownbuttonClicked(btn, data.Type));
                buttons[i] = btn;
            }
            isHeightDirty = true;
        }
        void RefreshTogglesState()
        {
            int len = (int)eHeaderType.EnumLength;
            for (int i = 0; i < len; i++)
            {
                var type = (eHeaderType)i;
                var headerData = HeadersBuilderHelper.GetData(type);
                SetIsColumnEnabled(type, headerData.IsEnabled);
            }
        }

        void RefreshHeight()
        {
            // Example: content 300 tall inside a 250-tall container gives min(312, 250) = 250, so
            // the body never grows past the container.
            float newHeight = Mathf.Min(content.rect.height + addHeightOffset, container.rect.height);
            bodyRT.sizeDelta = new Vector2(bodyRT.sizeDelta.x, newHeight);
        }

        void OnDropdownbuttonClicked(ToggleableSmartHoverButton button, eHeaderType type)
        {
            OnColumnClicked?.Invoke(type);
        }

        void RefreshWidth()
        {
            // The width is the widest caption plus a fixed 54-unit margin; for example, a widest
            // caption of 120 gives 174.
            const float addOffset = 54f;
            float newWidth = 0f;
            foreach (var b in buttons)
            {
                newWidth = Mathf.Max(HelperV5.CalculateCaptionWidth(b.Label, b.Caption), newWidth);
            }
            newWidth += addOffset;
            bodyRT.sizeDelta = new Vector2(newWidth, bodyRT.sizeDelta.y);
        }

        void LanguageChangedHandler()
        {
            changedLanguageHandler?.Invoke();
            RefreshWidth();
        }
    }
}
