// New in the build: written from its caller (SchemeChanger reads ColorScheme and moves FontScheme) and its
// uGUI sibling ui5.GraphicSchemeController.
using ui.common;
using UnityEngine;

namespace ui
{
    /// <summary>
    /// Applies its colour scheme and font scheme to the iGUI element on its object: the text takes
    /// the scheme's normal text colour, the font the scheme's Roboto face and size.
    /// </summary>
    [RequireComponent(typeof(Element))]
    public sealed class SchemeController : SchemeControllerBase
    {
        [SerializeField]
        private FontSchemeEnum fontScheme = FontSchemeEnum.None;

        public ColorSchemeEnum ColorScheme
        {
            get { return colorScheme; }
        }

        public FontSchemeEnum FontScheme
        {
            get { return fontScheme; }
            set
            {
                if (fontScheme == value)
                {
                    return;
                }
                fontScheme = value;
                UpdateScheme();
            }
        }

        private void Start()
        {
            UpdateScheme();
        }

        void OnValidate()
        {
            UpdateScheme();
        }

        void UpdateScheme()
        {
            var element = GetComponent<Element>();
            if (element == null || element.Style == null)
            {
                return;
            }

            ColorSchemeData csd;
            // An unknown scheme leaves the colour unchanged.
            if (colorSchemes.TryGetValue(colorScheme, out csd))
            {
                element.Style.normal.textColor = csd.text.normalColor;
            }

            // None leaves the font as it is.
            switch (fontScheme)
            {
                case FontSchemeEnum.FontLight14:
                    SetFont(element, FontsDef.RobotoLight, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontRegular14:
                    SetFont(element, FontsDef.RobotoRegular, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontBold14:
                    SetFont(element, FontsDef.RobotoBold, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontMedium14:
                    SetFont(element, FontsDef.RobotoMedium, FontsDef.FontSize14);
                    break;
                case FontSchemeEnum.FontMedium13:
                    SetFont(element, FontsDef.RobotoMedium, 13);
                    break;
            }
        }

        static void SetFont(Element element, Font font, int size)
        {
            element.Style.font = font;
            element.Style.fontSize = size;
        }
    }
}
