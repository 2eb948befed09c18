using UnityEngine;

namespace ui6.styles
{
    /// <summary>
    /// Toggle style controller whose styles are set in the Inspector (the dynamic one gets them
    /// from code): they are handed to it when it initialises.
    /// </summary>
    public sealed class ToggleStyleController6 : DynamicToggleStyleController6
    {
        [SerializeField]
        private FontToggleStyle6[] fontToggleStyles;
        [SerializeField]
        private ColorToggleStyle6[] colorToggleStyles;
        [SerializeField]
        private SpriteToggleStyle6[] spriteToggleStyles;

        protected override void AdditionalInit()
        {
            base.AdditionalInit();

            if (fontToggleStyles != null)
            {
                foreach (var style in fontToggleStyles)
                {
                    AddFontStyle(style);
                }
            }

            if (colorToggleStyles != null)
            {
                foreach (var style in colorToggleStyles)
                {
                    AddColorStyle(style);
                }
            }

            if (spriteToggleStyles != null)
            {
                foreach (var style in spriteToggleStyles)
                {
                    AddSpriteStyle(style);
                }
            }
        }
    }
}
