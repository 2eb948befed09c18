/*
 * Displays a single info value whose look depends on a mode and a colour style: normal text, a
 * "multiple" label, or an optional "none" element. Refresh first updates the optional edit button
 * with the handler and editable flag, then applies the style colours, then switches the visible
 * element. If extendHeightByLabel is set, the container also grows to fit the text, and
 * OnHeightChanged is raised when the height changed. Callers build RefreshData from the shared
 * edit data, which supplies the handler, the editability and whether the selection background is
 * shown.
 */
using iGUI;
using System;
using UnityEngine;

namespace info
{
    public class MarkerInfoCommonField : MonoBehaviour, IRefreshableBy<MarkerInfoCommonField.RefreshData>, IChangeVisible, IClearable, MarkerInfoGuiElements.IHeightChanger
    {
        public struct RefreshData
        {
            public string text;
            public Mode mode;
            public eStyle style;
            public bool isInherited;
            public bool isEditable;
            public System.Action EditHandler;
            /// <summary>
            /// Takes the mode as given. The style is Blue when the selection background is shown
            /// and Normal otherwise; neither constructor yields Red, which has to be assigned to
            /// the field directly.
            /// </summary>
            public RefreshData(GUIEditInfoFiled.Data baseEditData, string text, Mode mode, bool isInherited)
            {
                this.text = text;
                this.mode = mode;
                this.isInherited = isInherited;
                EditHandler = baseEditData.EditHandler;
                style = baseEditData.showSelectionBackground ? eStyle.Blue : eStyle.Normal;
                isEditable = baseEditData.isEditable;
            }
            /// <summary>
            /// Maps isMultiple to MULTIPLE or NORMAL, so this form never yields EMPTY. With all
            /// defaults it gives NORMAL with null text, which is shown as an empty label.
            /// </summary>
            public RefreshData(GUIEditInfoFiled.Data baseEditData, string text = null, bool isMultiple = false, bool isInherited = false)
            {
                this.text = text;
                mode = isMultiple ? Mode.MULTIPLE : Mode.NORMAL;
                this.isInherited = isInherited;
                EditHandler = baseEditData.EditHandler;
                style = baseEditData.showSelectionBackground ? eStyle.Blue : eStyle.Normal;
                isEditable = baseEditData.isEditable;
            }
        }

        [SerializeField] private iGUIElement container;
        [SerializeField] private iGUILabel textLabel;
        [SerializeField] private ui.common.Element inheritedElem;

        [SerializeField] private iGUILabel multiple;
        /// <summary>
        /// Padding added to the measured text height when extendHeightByLabel is on.
        /// </summary>
        [SerializeField] private int sidesOffset = 32;

        [SerializeField] private bool extendHeightByLabel;

        [Header("Optional")]
        [SerializeField] private ui.common.Element caption;
        [SerializeField] private iGUIElement borders;
        [SerializeField] private iGUIElement noneElement;
        [SerializeField] private ui.common.Element editButton;

        private GUIInfoButton editButtonController;

        GUIContent lbContent = new GUIContent();

        public enum eStyle
        {
            Normal,
            Red,
            Blue
        }

        public enum Mode
        {
            NORMAL,
            MULTIPLE,
            EMPTY
        }

        /// <summary>
        /// The edit button controller exists only when an edit button is assigned, and every later
        /// use checks it for null.
        /// </summary>
        private void Awake()
        {
            if (editButton != null)
            {
                editButtonController = new GUIInfoButton(editButton);
            }
        }

        public event Action OnHeightChanged;

        /// <summary>
        /// Only resets the edit button; the shown text and style stay until the next refresh.
        /// </summary>
        void IClearable.Clear()
        {
            if (editButtonController != null)
            {
                editButtonController.Clear();
            }
        }

        public void SetVisible(bool visible)
        {
            container.enabled = visible;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            if(editButtonController != null)
            {
                editButtonController.Refresh(data.EditHandler, data.isEditable);
            }
            RefreshStyle(data.style);
            InnerRefresh(data.mode, data.text, data.isInherited);
        }
        
        /// <summary>
        /// Exactly one of the three content elements is enabled for each mode, and none at all for
        /// EMPTY when noneElement is missing. Text is written only in NORMAL mode, so the other
        /// modes leave the previous text in place, now hidden.
        /// </summary>
        private void InnerRefresh(Mode mode, string text = null, bool Inherited = false)
        {
            multiple.setEnabled(mode == Mode.MULTIPLE);
            textLabel.setEnabled(mode == Mode.NORMAL);
            if (noneElement != null)
            {
                noneElement.setEnabled(mode == Mode.EMPTY);
            }

            if (mode == Mode.NORMAL)
            {
                var t = text ?? string.Empty;
                textLabel.label.text = t;
            }

            if (inheritedElem != null)
            {
                inheritedElem.setEnabled(Inherited);
            }

            // The height is max(48, sidesOffset + measured text height). With the default offset
            // of 32, text 30 high gives 62 and text 10 high gives 48. Other modes and null text
            // reset the height to 48, and the event fires only when the height actually changed.
            if(extendHeightByLabel)
            {
                var oldHeight = container.rect.height;
                if (mode == Mode.NORMAL && text != null)
                {
                    lbContent.text = text;
                    var textHeight = textLabel.style.CalcHeight(lbContent, textLabel.getAbsoluteRectNonScaled().width);
                    container.setHeight(Mathf.Max(48, sidesOffset + textHeight));
                }
                else
                {
                    container.setHeight(48);
                }
                if (oldHeight != container.rect.height)
                {
                    OnHeightChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Normal keeps a white background. Red also turns on the borders, draws the caption black
        /// and the text in the deadline red; the other styles use a grey caption and black text.
        /// </summary>
        private void RefreshStyle(eStyle style)
        {
            var backgrondColor = Color.white;
            switch (style)
            {
                case eStyle.Red:
                    backgrondColor = ColorsDef.lightRedInfo;
                    break;
                case eStyle.Blue:
                    backgrondColor = ColorsDef.lightBlueInfo;
                    break;
            }
            container.setBackgroundColor(backgrondColor);
            if (caption != null)
            {
                caption.labelColor = style == eStyle.Red ? Color.black : ColorsDef.FromInt(140, 140, 140);
            }
            if(borders != null)
            {
                borders.setEnabled(style == eStyle.Red);
            }
            textLabel.labelColor = style == eStyle.Red ? ColorsDef.redDeadlineText : Color.black;
        }
    }
}
