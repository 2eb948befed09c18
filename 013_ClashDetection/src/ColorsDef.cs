/*
 * A static palette of UI colors, with helpers that turn byte triples or packed 0xRRGGBB integers
 * into Unity colors. It also maps markup color enum values to picker colors and marker statuses to
 * status colors. Static fields are initialized top to bottom. Fields that copy another color, such
 * as wb_over or the markupColors table, work only because their sources are declared above them.
 * Moving a source below its user would leave that user with the default transparent black.
 */
using UnityEngine;
using System.Collections.Generic;
using markup;
using aux;

// Default colors palette
public static class ColorsDef
{
    public static Color base_gray = HexToRGB(0x3F3F3F); // dark gray
    public static Color base_blue = FromInt(29, 111, 237); // blue
    public static Color base_light_blue = HexToRGB(0xBBD3F9); // light blue
    public static Color base_light_gray = HexToRGB(0xE0E0E0); // light gray
    public static Color warningYellow = FromInt(254, 205, 0); // warning
    public static Color lightBlueInfo = FromInt(203, 222, 255); // light blue for info message
    public static Color lightRedInfo = FromInt(255, 176, 176);
    public static Color redDeadlineText = FromInt(211, 39, 50);

    public static Color wb_light_white = HexToRGB(0xC8C8C8); // text with background Color
    public static Color old_gb_def  = ColorsDef.FromInt(178, 178, 178);
    public static Color gb_def = ColorsDef.FromInt(222, 222, 222);
    public static Color gb_over = Color.white;
    public static Color gb_dis = HexToRGB(0x616161);
    public static Color old_gb_dis = ColorsDef.HexToRGB(0x4D4D4D);

    public static Color bb_def = HexToRGB(0x8C8C8C);
    public static Color bb_over = Color.white;
    public static Color bb_dis = HexToRGB(0x262626);

    public static Color wb_def_old = HexToRGB(0xBBBBBB);
    public static Color wb_def_text_old = HexToRGB(0x4D4D4D);

    public static Color wb_def = ColorsDef.FromInt(110, 110, 110);
    /// <summary>
    /// Copies base_blue's value at class initialization; because Color is a struct, later changes
    /// to base_blue are not reflected here.
    /// </summary>
    public static Color wb_over = ColorsDef.base_blue;
    public static Color wb_dis = ColorsDef.HexToRGB(0xE6E6E6);
    public static Color wb_def_text = ColorsDef.FromInt(74, 74, 74);

    public static Color gb_light_gray = HexToRGB(0x5A5A5A);
    public static Color gb_dark_gray = HexToRGB(0x2B2B2B);

    public static Color statusColorOpen = ColorsDef.FromInt(204, 41, 41);
    public static Color statusColorInProgress = ColorsDef.FromInt(255, 140, 25);
    public static Color statusColorSolved = ColorsDef.FromInt(44, 185, 44);
    public static Color statusColorClosed = ColorsDef.FromInt(140, 140, 140);

    public static Color invisible = new Color(0, 0, 0, 0);

    public static Color notificationGreen = ColorsDef.FromInt(80, 179, 45);

    public static Color pickerRed = ColorsDef.FromInt(234, 10, 10);
    public static Color pickerOrange = ColorsDef.FromInt(255, 128, 0);
    public static Color pickerYellow = ColorsDef.FromInt(232, 233, 10);
    public static Color pickerGreen = ColorsDef.FromInt(22, 188, 23);
    public static Color pickerBlue = ColorsDef.FromInt(0, 71, 236);
    public static Color pickerViolet = ColorsDef.FromInt(169, 0, 255);

    public static Color stampWhiteBG = new Color(1.0f, 1.0f, 1.0f, 0.62f);

    public static Color offlinePurple = FromInt(149, 29, 196);

    /// <summary>
    /// Extension on ColorTypeEnum that does a plain dictionary lookup in markupColors, so a value
    /// without an entry throws KeyNotFoundException rather than returning a fallback.
    /// </summary>
    public static Color ConvertToColor(this ColorTypeEnum ecolor)
    {
        return markupColors[ecolor];
    }

    /// <summary>
    /// Scales 0–255 channel values to Unity's 0–1 range with full opacity, for example FromInt(255,
    /// 128, 0) gives (1, 0.502, 0, 1); values outside 0–255 are not clamped.
    /// </summary>
    public static Color FromInt(int r, int g, int b)
    {
        return new Color(r / 255f, g / 255f, b / 255f, 1f);
    }

    /// <summary>
    /// Each mask-and-shift isolates one byte of a packed 0xRRGGBB integer, which is then divided by
    /// 255. For 0x336699, red is 0x33 = 51 → 0.2, green is 0x66 = 102 → 0.4, blue is 0x99 = 153 →
    /// 0.6, and alpha is fixed at 1. Bits above the low 24 are masked away, so an alpha cannot be
    /// passed this way.
    /// </summary>
    public static Color HexToRGB(int pColor)
    {
        // A struct local; all four fields are assigned below before it is returned, which the
        // compiler requires.
        Color returnColor;

        returnColor.r = (((pColor & 0xFF0000) >> 0x10) / 255f);
        returnColor.g = (((pColor & 0x00FF00) >> 0x08) / 255f);
        returnColor.b = (((pColor & 0x0000FF) >> 0x00) / 255f);
        returnColor.a = 1;

        return returnColor;
    }

    /// <summary>
    /// Extension on marker status: each of the four listed statuses gets its own color field, and
    /// any other value falls through the switch to black.
    /// </summary>
    public static Color GetStatusColor(this vim.Marker.StatusEnum status)
    {
        switch (status)
        {
            case vim.Marker.StatusEnum.Open:
                return statusColorOpen;

            case vim.Marker.StatusEnum.InProgress:
                return statusColorInProgress;

            case vim.Marker.StatusEnum.Solved:
                return statusColorSolved;

            case vim.Marker.StatusEnum.Closed:
                return statusColorClosed;
        }
        return Color.black;
    }

    public static Color objectsTreeRegularIcon = ColorsDef.HexToRGB(0x1D6FED);
    public static Color objectsTreeHiddenIcon = ColorsDef.HexToRGB(0xCFCFCF);
    public static Color objectsTreeRequiredIcon = ColorsDef.HexToRGB(0xCB37E1);

    /// <summary>
    /// Overlay tints: a translucent red and a fully transparent black.
    /// </summary>
    public static Color windowWillBeCollapsedColor = Color.red.WithAlpha(0.2f);
    public static Color windowDefaultOverlayColor = Color.black.WithAlpha(0.0f);

    public static Color markupPickerRed = FromInt(227, 17, 41);
    public static Color markupPickerOrange = FromInt(250, 129, 28);
    public static Color markupPickerYellow = FromInt(253, 222, 50);
    public static Color markupPickerLightGreen = FromInt(109, 220, 51);
    public static Color markupPickerDarkGreen = FromInt(23, 148, 39);
    public static Color markupPickerLightBlue = FromInt(78, 242, 242);
    public static Color markupPickerDarkBlue = FromInt(29, 0, 229);
    public static Color markupPickerViolet = FromInt(138, 23, 255);
    public static Color markupPickerPink = FromInt(239, 15, 255);

    /// <summary>
    /// Backing table for ConvertToColor, holding eleven entries. White and Black use Unity's
    /// built-in colors, and the rest reuse the markupPicker fields. Those fields must stay declared
    /// above this initializer so their values are set when the table is built. The table is a
    /// public mutable static, so entries changed at runtime affect every later ConvertToColor call.
    /// </summary>
    public static Dictionary<ColorTypeEnum, Color> markupColors = new Dictionary<ColorTypeEnum, Color>
    {
        { ColorTypeEnum.White, Color.white },
        { ColorTypeEnum.Red, markupPickerRed },
        { ColorTypeEnum.Orange, markupPickerOrange },
        { ColorTypeEnum.Yellow, markupPickerYellow },
        { ColorTypeEnum.LightGreen, markupPickerLightGreen },
        { ColorTypeEnum.Green, markupPickerDarkGreen },
        { ColorTypeEnum.LightBlue, markupPickerLightBlue },
        { ColorTypeEnum.Blue, markupPickerDarkBlue },
        { ColorTypeEnum.Purple, markupPickerViolet },
        { ColorTypeEnum.Pink, markupPickerPink },
        { ColorTypeEnum.Black, Color.black },
    };
}
