using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

#if VIM_CLIENT
#endif
#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    [RequireComponent(typeof(Selectable))]
    public sealed class SelectableStyleController6 : BaseSelectableStyleController6
    {
        [SerializeField]
        private FontStyle6[] fontStyles;
        [SerializeField]
        private ColorStyle6[] colorStyles;
        [SerializeField]
        private SpriteStyle6[] spriteStyles;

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
