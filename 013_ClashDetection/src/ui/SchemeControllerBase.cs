/*
 * Holds one static table of text and background color sets, keyed by scheme, that is built once
 * and shared by every subclass. Each instance picks its entry through the serialized colorScheme
 * field, which defaults to OnGray.
 */
using UnityEngine;

namespace ui
{
    public class SchemeControllerBase : MonoBehaviour
    {

        /// <summary>
        /// Each ColorSet is built from three colors: default, hover and disabled.
        /// </summary>
        protected class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }

        protected static System.Collections.Generic.IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes;

        static SchemeControllerBase()
        {
            // The dictionary is built with a dedicated enum comparer. OnGray and OnBlack use the
            // same set for text and background, while OnWhite differs only in its default text
            // color.
            colorSchemes = new System.Collections.Generic.Dictionary<ColorSchemeEnum, ColorSchemeData>(new ColorSchemeEnumComparer())
            {
                { ColorSchemeEnum.OnGray, new ColorSchemeData() {
                    text = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
                    background = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
                } },
                { ColorSchemeEnum.OnWhite, new ColorSchemeData() {
                    text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis),
                    background = new ColorSet(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis),
                } },
                { ColorSchemeEnum.OnBlack, new ColorSchemeData() {
                    text = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
                    background = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
                } },
            };
        }

        [SerializeField]
        protected ColorSchemeEnum colorScheme = ColorSchemeEnum.OnGray;
    }
}
