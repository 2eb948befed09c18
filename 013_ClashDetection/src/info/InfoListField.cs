/*
 * Collapsible text field made of a caption, a toggle button and a text element; the container
 * height depends on whether the field is opened. Refresh stores the text and measures its wrapped
 * height at the text element's current width. The toggle is enabled only when that height exceeds
 * one line (17). Show and Hide then set the container height and raise OnHeightChanged so the
 * surrounding layout can reflow. Init must run before Start to set the caption, otherwise Start
 * logs an error.
 */
using System;
using aux;
using iGUI;
using ui.common;
using UnityEngine;


namespace info
{
    public class InfoListField : MonoBehaviour, IChangeVisible, IClearable, IRefreshableBy<InfoListField.RefreshData>, MarkerInfoGuiElements.IHeightChanger
    {
        public event Action OnHeightChanged = delegate { };

        [SerializeField]
        iGUIElement container;
        [SerializeField]
        Element caption;
        [SerializeField]
        ToggleButton showToggle;
        [SerializeField]
        Element text;

        /// <summary>
        /// Opened state. Its OnChanged handler keeps the toggle's state index in step: 0 when
        /// opened, 1 when closed.
        /// </summary>
        private EventedProperty<bool> IsOpened = new EventedProperty<bool>();

        const float topHeight = 26;
        const float textOneLineHeight = 17;
        const float textBottomBorder = 5;

        GUIContent textContent = new GUIContent();
        private string vauleString = string.Empty;

        private bool calledInit = false;
        float fullHeight;

        void IChangeVisible.SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void Awake()
        {
            PropertyNot temp = new PropertyNot(IsOpened);

            showToggle.clickCallback += HandleVisibilityClicked;
            IsOpened.OnChanged += IsOpened_OnChanged;
            // Syncs the toggle with the initial value before the field is set to start opened.
            IsOpened_OnChanged(IsOpened.Value);
            IsOpened.Value = true;
        }

        private void IsOpened_OnChanged(bool state)
        {
            showToggle.CurrentState = state ? 0 : 1;
        }

        public void Init(String captionName)
        {
            calledInit = true;
            caption.Title = captionName;
        }

        void Start()
        {
            if (!calledInit)
            {
                Debug.LogError("forgot to call init " + gameObject.name);
            }
        }

        public void Refresh(RefreshData data)
        {
            vauleString = data.strText;
            text.Title = vauleString;

            fullHeight = GetTextHeightAndRefreshToggleVisibility(vauleString);

            // Re-applies the current opened state so the height fits the new text.
            if (IsOpened.Value) Show();
            else Hide();
        }

        void HandleVisibilityClicked()
        {            
            if (IsOpened.Value)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        void Show()
        {
            IsOpened.Value = true;
            text.Style.wordWrap = true;
            text.Style.clipping = TextClipping.Overflow;
            // Setting the title to empty first guarantees it changes after the style switch, even
            // when vauleString equals the old text.
            text.Title = "";
            text.Title = vauleString;

            // Example: 26 + 5 + max(fullHeight, 17). Three lines measured at 51 give 82; empty
            // text gives 0, so 17 is used and the height is 48.
            SetHeight(topHeight + textBottomBorder + Mathf.Max(fullHeight, textOneLineHeight));
        }

        void Hide()
        {
            IsOpened.Value = false;
            text.Style.wordWrap = false;
            text.Style.clipping = TextClipping.Clip;
            text.Title = "";
            text.Title = vauleString;

            // The collapsed height is fixed at 26 + 17 + 5 = 48, which is one line of text.
            SetHeight(topHeight + textOneLineHeight + textBottomBorder);
        }

        /// <summary>
        /// Measures with wrapping on and overflow clipping and leaves those styles set; in Refresh,
        /// the following Show or Hide sets them again. Null or empty text returns 0 and disables
        /// the toggle.
        /// </summary>
        float GetTextHeightAndRefreshToggleVisibility(string str)
        {
            float height = 0;
            if (!String.IsNullOrEmpty(str))
            {
                text.Style.wordWrap = true;
                text.Style.clipping = TextClipping.Overflow;
                textContent.text = str;
                // The width comes from the text element's unscaled absolute rect, so the result
                // depends on its current layout width.
                height = text.Style.CalcHeight(textContent, text.getAbsoluteRectNonScaled().width);
                showToggle.setEnabled(height > textOneLineHeight);
            }
            else
            {
                showToggle.setEnabled(false);
            }
            return height;
        }

        float GetElementHeight(iGUIElement elem)
        {
            if (elem.enabled)
            {
                return elem.getAbsoluteRectNonScaled().height;
            }
            return 0;
        }

        void SetHeight(float h)
        {
            container.setHeight(h);
            // The parent's rect is refreshed before listeners hear of the new height.
            container.container.refreshRect();
            OnHeightChanged();
        }

        public void Clear()
        {
        }

        public struct RefreshData
        {
            public string strText;
        }
    }
}
