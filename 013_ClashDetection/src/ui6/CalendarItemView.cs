/*
 * Shows one day cell of the calendar grid and restyles it from a date picker color scheme. Clicks
 * on its toggle button are forwarded as the OnClick event. SetNum or SetTitle sets the label text.
 * SetViewState drives the toggle's selected state and turns the stroke on for today. IsWeekend
 * must be set before ApplyColorScheme, because it picks the weekday or weekend color sets.
 */
using System;
using ui6.styles;
using UnityEngine;
using UnityEngine.UI;

namespace ui6
{
    public class CalendarItemView : MonoBehaviour, IDatePickerColorSchemeConsumer
    {
        [Header("Elements")]
        [SerializeField] RectTransform innerContainer;
        [SerializeField] ToggleButton6 toggle;
        [SerializeField] Image background;
        [SerializeField] ZText label;
        [SerializeField] Image stroke;

        [Header("Styles")] 
        [SerializeField] DynamicToggleStyleController6 styleController;
        [SerializeField] FontToggleStyle6 fontStyle;

        public event Action OnClick;

        /// <summary>
        /// Read only by ApplyColorScheme, so changing it has no visible effect until the scheme is
        /// applied again.
        /// </summary>
        public bool IsWeekend { get; set; }

        /// <summary>
        /// Hides the inner container rather than this object, so the component stays active and
        /// keeps its click listener.
        /// </summary>
        public bool Visible 
        {
            get { return innerContainer.gameObject.activeSelf; }
            set { innerContainer.gameObject.SetActive(value); }
        }
        
        void Awake()
        {
            toggle.OnClick.AddListener(DispatchOnClick);
        }

        public void ApplyColorScheme(DatePickerColorScheme scheme)
        {
            // Styles are cleared first so each call rebuilds the style set from the given scheme.
            styleController.ClearStyles();
            
            // Weekend cells take the weekend back and text colors for their normal state; both
            // kinds share the highlight colors when toggled on.
            var backColorSet = IsWeekend ? scheme.weekendBackColors : scheme.weekdayBackColors;
            var textColorSet = IsWeekend ? scheme.weekendTextColors : scheme.weekdayTextColors;
            
            styleController.AddColorStyle(new ColorToggleStyle6(background, new ColorStyle6.Preset(backColorSet), new ColorStyle6.Preset(scheme.highlightBackColors)), false);
            styleController.AddColorStyle(new ColorToggleStyle6(label, new ColorStyle6.Preset(textColorSet), new ColorStyle6.Preset(scheme.highlightTextColors)), false);
            // The stroke gets the same color for both states, so its color doesn't follow
            // selection; it is shown or hidden only through SetViewState.
            styleController.AddColorStyle(new ColorToggleStyle6(stroke, new ColorStyle6.Preset(scheme.normalBackColors), new ColorStyle6.Preset(scheme.normalBackColors)), false);

            styleController.AddFontStyle(fontStyle, true);
        }

        public void SetTitle(string text)
        {
            label.text = text;
        }

        public void SetNum(int i)
        {
            label.text = i.ToString();
        }

        public void SetViewState(bool today, bool selected)
        {
            toggle.SetState(selected);
            // Today is marked by enabling the stroke image, independent of the selection toggle.
            stroke.enabled = today;
        }

        private void DispatchOnClick()
        {
            OnClick?.Invoke();
        }
    }
}
