/*
 * Shows a list-valued info field with a collapsible dropdown. The header holds a caption and an
 * item count, plus a second count when the inherited list is non-empty. Refresh first passes the
 * base data to the base class, then fills the counts and texts from the two lists. While the field
 * is open, Show re-measures the enabled dropdown parts and resizes the container. Two evented
 * flags, IsOpened and HasInheritedElements, are combined in Awake to drive the header's and the
 * dropdown's inherited elements. Init must be called before Start, and every height change raises
 * OnHeightChanged.
 */
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;

namespace info
{
    public class MarkerEditInfoListField : GUIEditInfoFiled, IRefreshableBy<MarkerEditInfoListField.RefreshData>, MarkerInfoGuiElements.IHeightChanger
    {
        public struct RefreshData
        {
            public List<string> mainList;
            public List<string> inheritedList;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private Element caption;
        [SerializeField] private Element countLabel;

        [Space] // Inherited
        [SerializeField] private Element inheritedElem;
        [SerializeField] private Element inheritedCountLabel;

        [Space]
        [SerializeField] private ToggleButton showToggle;

        [Header("Show Elements")]
        [SerializeField] private Element dropdownMainText;

        [Space]
        [SerializeField] private iGUIElement dropdownInheritedLabelsContainer;
        [SerializeField] private Element dropdownInheritedCountLabel;
        [SerializeField] private Element dropdownInheritedText;

        public event Action OnHeightChanged;

        private const float topHeight = 48f;
        private const float textBottomBorder = 9f;

        /// <summary>
        /// Open or closed state of the dropdown; the toggle button follows it, and so do the
        /// inherited elements through the combined properties built in Awake.
        /// </summary>
        private EventedProperty<bool> IsOpened = new EventedProperty<bool>();
        private EventedProperty<bool> HasInheritedElements = new EventedProperty<bool>();

        private bool calledInit;

        private GUIContent textContent = new GUIContent();

        /// <summary>
        /// Each handler is also called once right after subscribing, so the widgets match the
        /// current property values before any change fires. Setting IsOpened last opens the field
        /// by default, but only updates the toggle; the height is computed on the next refresh,
        /// which calls Show while the field is open.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            var isClosed = new PropertyNot(IsOpened);

            showToggle.clickCallback += HandleVisibilityClicked;

            IsOpened.OnChanged += IsOpened_OnChanged;
            IsOpened_OnChanged(IsOpened.Value);

            var topInheritedVisible = new AllTrueProps(new List<IGetEventedProperty<bool>>()
            {
                HasInheritedElements,
                isClosed
            });
            topInheritedVisible.OnChanged += TopInheritedVisible_OnChanged;
            TopInheritedVisible_OnChanged(topInheritedVisible.Value);

            var dropDownInherited = new AllTrueProps(new List<IGetEventedProperty<bool>>()
            {
                HasInheritedElements,
                IsOpened
            });
            dropDownInherited.OnChanged += DropDownInheritedVisible_OnChanged;
            DropDownInheritedVisible_OnChanged(dropDownInherited.Value);

            IsOpened.Value = true;
        }

        private void DropDownInheritedVisible_OnChanged(bool state)
        {
            dropdownInheritedLabelsContainer.setEnabled(state);
            dropdownInheritedText.setEnabled(state);
        }

        private void TopInheritedVisible_OnChanged(bool state)
        {
            inheritedElem.setEnabled(state);
            inheritedCountLabel.setEnabled(state);
        }

        private void IsOpened_OnChanged(bool state)
        {
            // Toggle state 0 stands for opened and 1 for closed.
            showToggle.CurrentState = state ? 0 : 1;
        }

        /// <summary>
        /// Must run before Start; otherwise Start logs an error.
        /// </summary>
        public void Init(string captionName)
        {
            calledInit = true;
            caption.Title = captionName;
        }

        private void Start()
        {
            if(!calledInit)
            {
                Debug.LogError("forgot to call init");
            }
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            Refresh(data.baseData);
            InnerRefresh(data.mainList, data.inheritedList);
        }

        /// <summary>
        /// Null lists are treated as empty. HasInheritedElements is updated before Show, which
        /// sizes the field from the enabled flags of the dropdown parts.
        /// </summary>
        private void InnerRefresh(List<string> mainList, List<string> inheritedList = null)
        {
            if(mainList == null) mainList = new List<string>();
            if(inheritedList == null) inheritedList = new List<string>();
            
            countLabel.Title = mainList.Count.ToString();
            
            HasInheritedElements.Value = inheritedList.Any();

            dropdownMainText.Title = ListUtil.FormString(mainList);
            RefreshTextHeight(dropdownMainText);

            // With no inherited items, the earlier inherited titles and text are left unchanged.
            if(HasInheritedElements.Value)
            {
                var inheritedString = inheritedList.Count.ToString();
                inheritedCountLabel.Title = inheritedString;
                dropdownInheritedCountLabel.Title = inheritedString;
                dropdownInheritedText.Title = ListUtil.FormString(inheritedList);
                RefreshTextHeight(dropdownInheritedText);
            }

            // A closed field keeps the header height, so only an open one is re-measured for the
            // new texts.
            if(IsOpened.Value)
            {
                Show();
            }
        }

        /// <summary>
        /// Measures the label text with the element's own style at its current unscaled width and
        /// uses that as the element height; empty text gives height 0. textContent is reused for
        /// each measurement.
        /// </summary>
        private void RefreshTextHeight(Element textElem)
        {
            var text = textElem.label.text;
            var statesTextHeight = 0f;
            if (!string.IsNullOrEmpty(text))
            {
                textContent.text = text;
                statesTextHeight = textElem.Style.CalcHeight(textContent, textElem.getAbsoluteRectNonScaled().width);
            }
            textElem.setHeight(statesTextHeight);
        }

        private void HandleVisibilityClicked()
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

        /// <summary>
        /// The opened height is 57 plus the heights of the enabled dropdown parts. For example, a
        /// main text 40 high with both inherited parts disabled gives 97.
        /// </summary>
        private void Show()
        {
            IsOpened.Value = true;
            float openedHeight = 57;
            openedHeight += GetElementHeight(dropdownMainText);
            openedHeight += GetElementHeight(dropdownInheritedLabelsContainer);
            openedHeight += GetElementHeight(dropdownInheritedText);
            SetHeight(openedHeight);
        }

        /// <summary>
        /// Disabled parts add nothing to the opened height.
        /// </summary>
        private float GetElementHeight(iGUIElement elem)
        {
            if (elem.enabled)
            {
                return elem.getAbsoluteRectNonScaled().height;
            }
            return 0f;
        }

        /// <summary>
        /// Collapses to the header height topHeight, which is 48.
        /// </summary>
        private void Hide()
        {
            IsOpened.Value = false;
            SetHeight(topHeight);
        }

        /// <summary>
        /// Resizes this field's container and has its parent container recompute its rect, then
        /// notifies OnHeightChanged listeners.
        /// </summary>
        private void SetHeight(float h)
        {
            container.setHeight(h);
            container.container.refreshRect();
            OnHeightChanged?.Invoke();
        }
    }
}
