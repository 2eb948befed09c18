using System.Collections.Generic;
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
    public class DynamicSelectableStyleController6 : BaseSelectableStyleController6
    {
        private List<SpriteStyle6> spriteStyles = new List<SpriteStyle6>();
        private List<FontStyle6> fontStyles = new List<FontStyle6>();
        private List<ColorStyle6> colorStyles = new List<ColorStyle6>();

        public void AddColorStyle(ColorStyle6 style, bool immediateRefresh = false)
        {
            colorStyles.Add(style);

            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddSpriteStyle(SpriteStyle6 style, bool immediateRefresh = false)
        {
            spriteStyles.Add(style);

            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddFontStyle(FontStyle6 style, bool immediateRefresh = false)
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
            if (fontStyles != null)
            {
                foreach (var fontStyle in fontStyles)
                {
                    fontStyle.Refresh(isHover, isInteractable);
                }
            }

            if (colorStyles != null)
            {
                foreach (var colorStyle in colorStyles)
                {
                    colorStyle.Refresh(isHover, isInteractable);
                }
            }

            if (spriteStyles != null)
            {
                foreach (var spriteStyle in spriteStyles)
                {
                    spriteStyle.Refresh(isHover, isInteractable);
                }
            }
        }
    }
}
