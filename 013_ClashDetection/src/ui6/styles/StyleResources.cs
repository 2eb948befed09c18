using System;
using UnityEngine;
using UnityEngine.UI;
#if VIM_CLIENT
#endif

#if VIM_CLIENT
namespace ui6.styles
#else
namespace ui6.styles
#endif
{
    [Serializable]
    public class StyleState
    {
        [SerializeField]
        public FontStyle6[] fontStyles;
        [SerializeField]
        public ColorStyle6[] colorStyles;
        [SerializeField]
        public SpriteStyle6[] spriteStyles;
        
    }

    [Serializable]
    public class ColorStyle6
    {
        [Serializable]
        public class Preset
        {
            [SerializeField]
            private Color normalColor = Color.white;
            [SerializeField]
            private Color hoverColor = Color.white;
            [SerializeField]
            private Color passiveColor = Color.white;

            public Preset(ColorSet colorSet)
            {
                normalColor = colorSet.normalColor;
                hoverColor = colorSet.hoverColor;
                passiveColor = colorSet.passiveColor;
            }

            public Preset(Color normalColor, Color hoverColor, Color passiveColor)
            {
                this.normalColor = normalColor;
                this.hoverColor = hoverColor;
                this.passiveColor = passiveColor;
            }

            public void Refresh(Graphic targetGraphic, bool isHover, bool isInteractable)
            {
                if (targetGraphic == null)
                    return;

                if (isInteractable == false)
                {
                    targetGraphic.color = passiveColor;
                    return;
                }

                if (isHover)
                {
                    targetGraphic.color = hoverColor;
                }
                else
                {
                    targetGraphic.color = normalColor;
                }
            }

#if VIM_CLIENT
            public static Preset CreateBgOnWhite()
            {
                return new Preset(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
            }

            public static Preset CreateTextOnWhite()
            {
                return new Preset(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
            }
#endif
        }

        [SerializeField]
        protected Graphic targetGraphic;
        [SerializeField]
        private Preset normalPreset;


        public ColorStyle6(Graphic targetGraphic, Preset normalPreset)
        {
            this.targetGraphic = targetGraphic;
            this.normalPreset = normalPreset;
        }

        public void Refresh(bool isHover, bool isInteractable)
        {
            normalPreset.Refresh(targetGraphic, isHover, isInteractable);
        }
    }

    [Serializable]
    public class ColorToggleStyle6 : ColorStyle6
    {
        [SerializeField]
        private Preset toggledPreset;

        public ColorToggleStyle6(Graphic targetGraphic, Preset normalPreset, Preset toggledPreset) : base(targetGraphic, normalPreset)
        {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            if (isToggled)
            {
                toggledPreset.Refresh(targetGraphic, isHover, isInteractable);
            }
            else
            {
                Refresh(isHover, isInteractable);
            }
        }
    }

    [Serializable]
    public class FontStyle6
    {
        [Serializable]
        public class Preset
        {
            [SerializeField]
            private FontConfig normalFont;
            [SerializeField]
            private FontConfig hoverFont;
            [SerializeField]
            private FontConfig passiveFont;

            public Preset(FontConfig normalFont, FontConfig hoverFont, FontConfig passiveFont)
            {
                this.normalFont = normalFont;
                this.hoverFont = hoverFont;
                this.passiveFont = passiveFont;
            }

            public void Refresh(Text targetText, bool isHover, bool isInteractable)
            {
                if (targetText == null)
                    return;

                if (isInteractable == false)
                {
                    passiveFont.ApplyTo(targetText);
                    return;
                }

                if (isHover)
                {
                    hoverFont.ApplyTo(targetText);
                }
                else
                {
                    normalFont.ApplyTo(targetText);
                }
            }
        }

        [Serializable]
        public class FontConfig
        {
            [SerializeField]
            private Font font;
            [SerializeField]
            private int fontSize;

            public void ApplyTo(Text targetText)
            {
                if (targetText == null)
                    return;

                targetText.font = font;
                targetText.fontSize = fontSize;
            }
        }

        [SerializeField]
        protected Text targetText;
        [SerializeField]
        private Preset normalPreset;

        public FontStyle6(Text targetText, Preset normalPreset)
        {
            this.targetText = targetText;
            this.normalPreset = normalPreset;
        }

        public void Refresh(bool isHover, bool isInteractable)
        {
            normalPreset.Refresh(targetText, isHover, isInteractable);
        }
    }

    [Serializable]
    public class FontToggleStyle6 : FontStyle6
    {
        [SerializeField]
        private Preset toggledPreset;

        public FontToggleStyle6(Text targetText, Preset normalPreset, Preset toggledPreset) : base(targetText, normalPreset)
        {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            if (isToggled)
            {
                toggledPreset.Refresh(targetText, isHover, isInteractable);
            }
            else
            {
                Refresh(isHover, isInteractable);
            }
        }
    }

    [Serializable]
    public class SpriteStyle6
    {
        [Serializable]
        public class Preset
        {
            [SerializeField]
            private Sprite normalSprite;
            [SerializeField]
            private Sprite hoverSprite;
            [SerializeField]
            private Sprite passiveSprite;

            public Preset(Sprite normalSprite, Sprite hoverSprite, Sprite passiveSprite)
            {
                this.normalSprite = normalSprite;
                this.hoverSprite = hoverSprite;
                this.passiveSprite = passiveSprite;
            }

            public void Refresh(Image targetImage, bool isHover, bool isInteractable)
            {
                if (targetImage == null)
                    return;

                if (isInteractable == false)
                {
                    targetImage.sprite = passiveSprite;
                    return;
                }

                if (isHover)
                {
                    targetImage.sprite = hoverSprite;
                }
                else
                {
                    targetImage.sprite = normalSprite;
                }
            }
        }

        [SerializeField]
        protected Image targetImage;
        [SerializeField]
        private Preset normalPreset;


        public SpriteStyle6(Image targetImage, Preset normalPreset)
        {
            this.targetImage = targetImage;
            this.normalPreset = normalPreset;
        }

        public void Refresh(bool isHover, bool isInteractable)
        {
            normalPreset.Refresh(targetImage, isHover, isInteractable);
        }
    }
    
    [Serializable]
    public class SpriteToggleStyle6 : SpriteStyle6
    {
        [SerializeField]
        private Preset toggledPreset;

        public SpriteToggleStyle6(Image targetImage, Preset normalPreset, Preset toggledPreset) : base(targetImage, normalPreset)
        {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled)
        {
            if (isToggled)
            {
                toggledPreset.Refresh(targetImage, isHover, isInteractable);
            }
            else
            {
                Refresh(isHover, isInteractable);
            }
        }
    }
}
