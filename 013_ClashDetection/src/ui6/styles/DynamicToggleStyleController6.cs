using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#if VIM_CLIENT
using ui6.styles;
#endif
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    public class DynamicToggleStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField]
        private ToggleButton6 thisToggle;

        private List<SpriteToggleStyle6> spriteStyles = new List<SpriteToggleStyle6>();
        private List<FontToggleStyle6> fontStyles = new List<FontToggleStyle6>();
        private List<ColorToggleStyle6> colorStyles = new List<ColorToggleStyle6>();

        protected override void AdditionalInit()
        {
            base.AdditionalInit();

            if(thisToggle == null)
            {
                thisToggle = GetComponent<ToggleButton6>();
            }

            if(thisToggle == null)
            {
                UnityEngine.Debug.LogError("[DynamicToggleStyleController6] missing target button on " + gameObject.name);
                return;
            }

            thisToggle.IsOn.OnChanged += IsOn_OnChanged;
        }

        public void AddColorStyle(ColorToggleStyle6 style, bool immediateRefresh = false)
        {
            colorStyles.Add(style);

            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddSpriteStyle(SpriteToggleStyle6 style, bool immediateRefresh = false)
        {
            spriteStyles.Add(style);

            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddFontStyle(FontToggleStyle6 style, bool immediateRefresh = false)
        {
            fontStyles.Add(style);

            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void ClearStyles()
        {
            spriteStyles.Clear();
            fontStyles.Clear();
            colorStyles.Clear();
        }

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            bool isToggled = CheckIsToggled();
            Refresh(isHover, isInteractable, isToggled);
        }

        private void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            foreach (var fontStyle in fontStyles)
            {
                fontStyle.Refresh(isHover, isInteractable, isToggled);
            }

            foreach (var colorStyle in colorStyles)
            {
                colorStyle.Refresh(isHover, isInteractable, isToggled);
            }

            foreach (var spriteStyle in spriteStyles)
            {
                spriteStyle.Refresh(isHover, isInteractable, isToggled);
            }
        }

        private void IsOn_OnChanged(bool isOn)
        {
            Refresh();
        }

        protected bool CheckIsToggled()
        {
            return thisToggle.IsOn.Value;
        }
    }
}
