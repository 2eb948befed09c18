/*
 * A list row for picking a stamp abbreviation, made of a toggle button, a coloured stamp badge and
 * a description label. RefreshFromData draws the badge and text from a StampSelectableData, and
 * Toggle sets the button's visual state. The toggle's plain and detailed click callbacks are both
 * forwarded to the single OnClick event.
 */
using iGUI;
using System;
using markup;
using UnityEngine;
using ui.common;
using ui6;

namespace info
{
    public class SelectAbrInfoElementView : BaseViewIGUI, IClickable
    {
        [SerializeField] public float height;

        [SerializeField] private ToggleButton toggleBtn = null;
        [SerializeField] private ToggleStyleController[] styleControllers = null;
        [SerializeField] private Element label = null;

 
        [Header("Stamp")]
        [SerializeField] private Element stampWhite = null;
        [SerializeField] private Element stampStrokeAndText = null;

        public event Action OnClick;

        private void Start()
        {
            if (styleControllers != null)
            {
                foreach (var controller in styleControllers)
                {
                    // Each style controller takes the toggle button as the area it reacts to.
                    controller.InteractiveArea = toggleBtn;
                }
            }

            toggleBtn.clickCallback += DispatchClick;
            toggleBtn.clickCallbackWithDetails += DispatchClick;
        }

        public void RefreshFromData(StampSelectableData data)
        {
            // The white backing is drawn only for white stamps.
            stampWhite.enabled = data.Color == ColorTypeEnum.White;

            Color c = data.Color.HasValue ? ColorsDef.ConvertToColor(data.Color.Value) : ColorsDef.wb_def;
            stampStrokeAndText.labelColor = c;
            stampStrokeAndText.backgroundColor = c;
            stampStrokeAndText.label.text = data.Abr;
            // Abbreviations longer than two characters get a smaller, heavier font: "ABC" uses
            // size 9 in RobotoBlack, while "AB" uses size 14 in RobotoBold.
            stampStrokeAndText.Style.fontSize = data.Abr.Length > 2 ? 9 : 14;
            stampStrokeAndText.Style.font = data.Abr.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;

            label.Title = data.Desc;
            // This is checked after the title is set, so a clipped description is aligned to the
            // top and a fitting one is centred vertically.
            label.Style.alignment = label.IsClipped ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
        }

        public void Toggle(bool state)
        {
            toggleBtn.CurrentState = state ? 1 : 0;
        }

        private void DispatchClick()
        {
            OnClick?.Invoke();
        }

        private void DispatchClick(EventWrapper ew)
        {
            DispatchClick();
        }
    }
}
