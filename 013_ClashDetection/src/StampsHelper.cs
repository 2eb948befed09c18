/*
 * Builds and edits stamps, which are markers that carry a short abbreviation drawn as letters
 * inside a coloured ring. CreateMarkups and CreateStampPrintMarkups turn a colour and an
 * abbreviation into ring and text markups. Markup coordinates give x as a fraction of sheet width
 * and scale y by the same unit. The screenshot helpers add zoom and offset so a 600×400 image is
 * centred on the stamp. The preset helpers write a field only when the new value differs, then
 * push the preset through Presets.Change, and resolve values a preset inherits from its parent.
 * Default stamp templates are imported from a platform-specific file with fresh GUIDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using aux;
using Date;
using ICSharpCode.SharpZipLib.Zip;
using markup;
using UnityEngine;
using vim;
using Debug = UnityEngine.Debug;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

public static class StampsHelper
{
    /// <summary>
    /// Multiplied by 0.2 in CreateMarkups to get the ring thickness. At stampSize 1 on a sheet 1000
    /// points wide, the stroke is 0.2 × 10 / 1000 = 0.002 markup units.
    /// </summary>
    public const float STROKE_SIZE = 10f;
    /// <summary>
    /// Base stamp diameter in document points at stampSize 1. CreateMarkups divides it by the sheet
    /// width to get markup units. GetZoomForScreenshot uses it to decide how much sheet the
    /// screenshot shows.
    /// </summary>
    public const float STROKE_RECT_SIZE = 33f;
    /// <summary>
    /// Printed stroke thickness as a fraction of the pin size. A pinSize of 33 gives 2 sheet units,
    /// and CreateStampPrintMarkups then divides that by the sheet width.
    /// </summary>
    public const float STAMP_STROKE_THICKNESS_SCALE = 0.060606062f;
    /// <summary>
    /// Printed ID caption height as a fraction of the stamp width or pin size.
    /// </summary>
    public const float ID_LABEL_TEXT_HEIGHT_SCALE = 0.47f;
    /// <summary>
    /// Stamp letters are moved in negative y by this fraction of their height, both on sheet and in
    /// print.
    /// </summary>
    public const float MOVE_TEXT_DOWN_KOEFF = 0.03f;
    public const OpacityTypeEnum FILL_OPACITY = OpacityTypeEnum.Opacity80;

    /// <summary>
    /// Cap applied by CheckCategoryName after trimming.
    /// </summary>
    public const int MAX_CATEGORY_TITLE_LENGTH = 100;
    /// <summary>
    /// Cap applied by CheckStampTypeDescription; longer text is cut, not rejected.
    /// </summary>
    public const int MAX_STAMP_TYPE_DESCRIPTION_LENGTH = 255;

    public const int FONT_SIZE_FOR_2_LETTERS = 14;
    public const int FONT_SIZE_FOR_3_LETTERS = 9;

    /// <summary>
    /// Length limit shared by GetABR, CheckABR and GetABFromDescription. Longer abbreviations keep
    /// only their first three characters.
    /// </summary>
    public const int MAX_LETTERS_IN_STAMP = 3;

    /// <summary>
    /// Colours that StampColors leaves out and that ChangeStampColor logs as an error. Stamp rings
    /// are filled white, so a white outline and white letters would not stand out.
    /// </summary>
    private static HashSet<ColorTypeEnum> notSupportedColors = new HashSet<ColorTypeEnum>()
        {ColorTypeEnum.White};

    /// <summary>
    /// Filled on the first read of StampColors; null until then.
    /// </summary>
    private static List<ColorTypeEnum> _stampColors;

    /// <summary>
    /// Pixel size of the sheet screenshot. Comparing its sides against the sheet extents in
    /// GetZoomForScreenshot decides which axis limits the zoom.
    /// </summary>
    public static readonly Vector2Int SnapshotSize = new Vector2Int(600, 400);

    /// <summary>
    /// A marker counts as a stamp exactly when its abbreviation is non-empty. IsStamp2D and
    /// IsStamp3D then split stamps by whether the marker was created on a sheet.
    /// </summary>
    public static bool IsStamp(this vim.Marker data)
    {
        return !string.IsNullOrEmpty(data.StampAbbr);
    }

    public static bool IsStamp2D(this vim.Marker data)
    {
        return data.IsStamp() && data.IsMarkerCreatedOnSheet();
    }

    public static bool IsStamp3D(this vim.Marker data)
    {
        return data.IsStamp() && !data.IsMarkerCreatedOnSheet();
    }

    /// <summary>
    /// Built once by walking every ColorTypeEnum value in declaration order and skipping those in
    /// notSupportedColors. Later reads return the same cached list.
    /// </summary>
    public static IEnumerable<ColorTypeEnum> StampColors
    {
        get
        {
            if (_stampColors == null)
            {
                _stampColors = new List<ColorTypeEnum>();
                foreach (ColorTypeEnum type in Enum.GetValues(typeof(ColorTypeEnum)))
                    if (IsAllowedAsStampColor(type))
                        _stampColors.Add(type);
            }

            return _stampColors;
        }
    }

    public static bool IsAllowedAsStampColor(ColorTypeEnum color)
    {
        return !notSupportedColors.Contains(color);
    }

    /// <summary>
    /// Sorts in place by abbreviation using string.CompareTo, which is culture-sensitive rather
    /// than ordinal.
    /// </summary>
    public static void SortStampsList(List<StampType> stamps)
    {
        stamps.Sort((StampType a, StampType b) => { return a.ABR.CompareTo(b.ABR); });
    }

    /// <summary>
    /// Sorts in place by category name with the same culture-sensitive comparison as the stamp
    /// list.
    /// </summary>
    public static void SortCategoryList(List<StampsCategory> categoriesList)
    {
        categoriesList.Sort((StampsCategory a, StampsCategory b) => { return a.nameStr.CompareTo(b.nameStr); });
    }

    /// <summary>
    /// Returns empty for non-stamps, otherwise at most MAX_LETTERS_IN_STAMP characters, so "ABCD"
    /// becomes "ABC". Case is left as stored, unlike CheckABR.
    /// </summary>
    public static string GetABR(this vim.Marker data)
    {
        if (string.IsNullOrEmpty(data.StampAbbr))
            return string.Empty;
        if (data.StampAbbr.Length > MAX_LETTERS_IN_STAMP)
            return data.StampAbbr.Substring(0, MAX_LETTERS_IN_STAMP);
        return data.StampAbbr;
    }

    /// <summary>
    /// The marker stores its colour as an int, and Convert2ColorEnum maps it to the enum used by
    /// markups.
    /// </summary>
    public static ColorTypeEnum GetStampEnumColor(this vim.Marker data)
    {
        return data.StampColor.Convert2ColorEnum();
    }

    /// <summary>
    /// Same enum colour as GetStampEnumColor, turned into a Unity Color for UI tinting.
    /// </summary>
    public static Color GetStampColor(this vim.Marker data)
    {
        return ColorsDef.ConvertToColor(data.GetStampEnumColor());
    }

    public static string GetUICaption(StampType data)
    {
        return GetUICaption(data.ABR, data.desc);
    }

    /// <summary>
    /// ("FR", "Fire") gives "FR - Fire". A null or empty description gives the abbreviation alone.
    /// </summary>
    public static string GetUICaption(string abr, string desc)
    {
        if (string.IsNullOrEmpty(desc))
            return abr;

        return string.Format("{0} - {1}", abr, desc);
    }

    /// <summary>
    /// Only truncates to 255 characters; no characters are trimmed, unlike category names.
    /// </summary>
    public static string CheckStampTypeDescription(string templateName)
    {
        return CheckNameLength(templateName, MAX_STAMP_TYPE_DESCRIPTION_LENGTH);
    }

    /// <summary>
    /// Strips invalid path characters and both slash kinds from the two ends only, so inner ones
    /// stay, then cuts to 100 characters. "/Walls/" becomes "Walls" while "A/B" is unchanged.
    /// Calling Trim on a null name throws.
    /// </summary>
    public static string CheckCategoryName(string categoryName)
    {
        categoryName = categoryName.Trim(GetInvalidCategoryChars());
        return CheckNameLength(categoryName, MAX_CATEGORY_TITLE_LENGTH);
    }

    private static string CheckNameLength(string name, int maxLength)
    {
        if (name.Length > maxLength)
            name = name.Substring(0, maxLength);
        return name;
    }

    private static char[] GetInvalidCategoryChars()
    {
        return (new String(Path.GetInvalidPathChars()) + "\\/").ToCharArray();
    }

    /// <summary>
    /// Wraps IsStamp for APIs that take a Predicate, such as List.FindAll over marker components.
    /// It tests each component's data.
    /// </summary>
    public static Predicate<MarkerComponent> GetIsStampPredicate()
    {
        return delegate(MarkerComponent issue) { return IsStamp(issue.data); };
    }


    /// <summary>
    /// Collects the first non-space character of each space-separated word, stopping at three.
    /// "fire exit door" gives "FED" and " fire exit" gives "fe". Only separate words with spaces;
    /// other separators do not start a new word.
    /// </summary>
    public static string GetABFromDescription(string desc)
    {
        string ret = "";
        for (int chIdx = 0; chIdx < desc.Length; chIdx++)
        {
            if (ret.Length >= MAX_LETTERS_IN_STAMP)
                break;
            // Index 0 has no predecessor, so its character is taken whenever it is not a space.
            if (chIdx - 1 < 0 && desc[chIdx] != ' ')
            {
                ret += desc[chIdx];
                continue;
            }

            // Later characters are taken only right after a space, which skips runs of spaces and
            // the rest of each word.
            if (chIdx - 1 >= 0 && desc[chIdx - 1] == ' ' &&
                desc[chIdx] != ' ')
            {
                ret += desc[chIdx];
            }
        }

        // Only a full three-letter result is upper-cased; one or two letters keep their original
        // case.
        if (ret.Length == MAX_LETTERS_IN_STAMP)
        {
            ret = ret.ToUpper();
        }

        return ret;
    }

    /// <summary>
    /// Takes colour and the truncated abbreviation from the marker and delegates to the overload
    /// below.
    /// </summary>
    public static void CreateMarkups(vim.Marker data,
        float widthPoints, Vector2 posInMrkpCoord, float stampSize, bool visible,
        out RectMarkupData rawStroke, out RectMarkupData rawText)
    {
        CreateMarkups(data.GetStampEnumColor(), data.GetABR(),
            widthPoints, posInMrkpCoord, stampSize, visible, out rawStroke, out rawText);
    }

    /// <summary>
    /// Builds the on-sheet stamp as an ellipse markup plus a centred text markup, both at
    /// posInMrkpCoord. Sizes divide by widthPoints, the sheet width in points, to land in markup
    /// units. With stampSize 1 and widthPoints 1000, the diameter is 33 / 1000 = 0.033.
    /// </summary>
    public static void CreateMarkups(
        ColorTypeEnum color,
        string text, float widthPoints, Vector2 posInMrkpCoord, float stampSize, bool visible,
        out RectMarkupData strokeData, out RectMarkupData textData)
    {
        var strokeSize = STROKE_SIZE;
        float width = STROKE_RECT_SIZE * stampSize / widthPoints;
        var size = new Vector2(width, width);
        strokeData = new RectMarkupData(eRectType.ELLIPSE, posInMrkpCoord, size, 0, null);
        strokeData.eOpacity = OpacityTypeEnum.None;
        strokeData.eStrokeType = visible
            ? LineTypeEnum.Type1
            : LineTypeEnum.None;
        strokeData.strokeThickness = 0.2f * strokeSize * stampSize / widthPoints;
        strokeData.eStrokeColor = color;
        strokeData.eFillColor = ColorTypeEnum.White;
        // This replaces the None set a few lines above. Visible stamps get an 80% white fill,
        // while hidden ones get neither fill nor stroke.
        strokeData.eOpacity = visible
            ? OpacityTypeEnum.Opacity80
            : OpacityTypeEnum.None;

        //text
        var frame_diameter = width;
        // Letters start at 70% of the diameter, e.g. 0.0231 for a 0.033 ring. The width check
        // below uses the diagonal of the measured text width and this height, so it is never
        // smaller than the height itself.
        float desiredLettersHeight = frame_diameter * 0.7f;
        //compress horizontaly - if more than 2 letters
        float letters_width_actual = new Vector2(
            VectorDocumentProcessor.Instance.GetTextWidth(text, desiredLettersHeight,
                VectorDocumentProcessor.TextStyle.CondensedBold),
            desiredLettersHeight).magnitude;
        // If the diagonal exceeds 90% of the diameter (0.0297 here), the letter height is scaled
        // by the ratio. A diagonal of 0.04 would give 0.0231 × 0.0297 / 0.04 ≈ 0.0172.
        float max_letters_width = frame_diameter * 0.9f;
        if (letters_width_actual > max_letters_width)
            desiredLettersHeight *= max_letters_width / letters_width_actual;

        // The text box is wider than the ring, 1.5 × diameter, and 2.5 × letter height tall, so
        // the centred letters are not clipped by the box.
        Vector2 letters_frame_size = new Vector2(1.5f * frame_diameter, 2.5f * desiredLettersHeight);
        Vector2 letters_pos = posInMrkpCoord;
        letters_pos.y -= desiredLettersHeight * MOVE_TEXT_DOWN_KOEFF;
        textData = new RectMarkupData(eRectType.TEXT, letters_pos, letters_frame_size, 0, null);
        textData.eOpacity = OpacityTypeEnum.None;
        textData.eStrokeType = LineTypeEnum.None;
        textData.textAlignment = TextAlignmentEnum.Center;
        textData.textStyle = TextStyleEnum.CondensedBold;
        textData.eTextColor = color;
        // A hidden stamp still produces both markups with the same geometry; only its text is
        // emptied.
        textData.text = visible ? text : "";
        textData.textSize = desiredLettersHeight;
    }

    /// <summary>
    /// Print version of the stamp for PDF output. It adds a ring, letters, a status-coloured circle
    /// slice, an optional ID caption and a hyperlink, in that order, to the returned list. Ring,
    /// text and caption sizes are in markup units, while the link rectangle uses absolute sheet
    /// units.
    /// </summary>
    public static List<VectorDocumentProcessor.MarkupData> CreateStampPrintMarkups(PrintIssueToPdfParams printIssueParams,
        ColorTypeEnum color, string abbrText)
    {
        List<VectorDocumentProcessor.MarkupData> ret = new List<VectorDocumentProcessor.MarkupData>();

        var sheetSize = printIssueParams.sheetSize;
        var xRelativePos = printIssueParams.inputPos;
        var pos = xRelativePos;
        // inputPos holds fractions of width and height. Multiplying y by height/width expresses
        // both axes in units of sheet width. On a 1000×500 sheet, (0.5, 0.5) becomes (0.5, 0.25).
        pos.y = pos.y * (sheetSize.y / sheetSize.x); //convert to mrkp coord

        //stamp
        var diameter = printIssueParams.pinSize;
        // pinSize is in sheet units, so a 40-unit pin on a 1000-unit-wide sheet is 0.04 markup
        // units across.
        float widthInPoints = diameter / sheetSize.x;
        Vector2 size = new Vector2(widthInPoints, widthInPoints);
        // Thickness is diameter × 0.0606 in width units, e.g. 40 × 0.0606 / 1000 ≈ 0.0024.
        float stampStrokeThickness = diameter * STAMP_STROKE_THICKNESS_SCALE / sheetSize.x;

        var data = new RectMarkupData(eRectType.ELLIPSE, pos, size, 0, null);
        data.eOpacity = OpacityTypeEnum.Opacity80;
        data.eStrokeType = LineTypeEnum.Type1;
        data.strokeThickness = stampStrokeThickness;
        data.eStrokeColor = color;
        data.eFillColor = ColorTypeEnum.White;
        //text
        var frameDiameter = widthInPoints;
        // Same letter sizing as CreateMarkups: 70% of the diameter, shrunk if the diagonal of text
        // width and height passes 90% of it. Here, though, the text box is 1.5 × letter height
        // tall.
        float desiredLettersHeight = frameDiameter * 0.7f;
        //compress horizontaly - if more than 2 letters
        float letters_width_actual = new Vector2(
            VectorDocumentProcessor.Instance.GetTextWidth(abbrText, desiredLettersHeight,
                VectorDocumentProcessor.TextStyle.CondensedBold),
            desiredLettersHeight).magnitude;
        float max_letters_width = frameDiameter * 0.9f;
        if (letters_width_actual > max_letters_width)
            desiredLettersHeight *= max_letters_width / letters_width_actual;

        Vector2 letters_frame_size = new Vector2(1.5f * frameDiameter, 1.5f * desiredLettersHeight);
        Vector2 letters_pos = pos;
        letters_pos.y -= desiredLettersHeight * MOVE_TEXT_DOWN_KOEFF;
        RectMarkupData text_overlay =
            new RectMarkupData(eRectType.TEXT, letters_pos, letters_frame_size, 0, null);
        text_overlay.eOpacity = OpacityTypeEnum.None;
        text_overlay.eStrokeType = LineTypeEnum.None;
        text_overlay.textAlignment = TextAlignmentEnum.Center;
        text_overlay.textStyle = TextStyleEnum.CondensedBold;
        text_overlay.eTextColor = color;
        text_overlay.text = abbrText;
        text_overlay.textSize = desiredLettersHeight;

        // GetRenderData can yield several entries per markup, so each is appended as a range in
        // ring-then-text order.
        ret.AddRange(data.GetRenderData());
        ret.AddRange(text_overlay.GetRenderData());

        //status

        var statusColor = GetStatusEnumColor(printIssueParams.status);

        // The slice is centred on the stamp with radius input widthInPoints plus the stroke
        // thickness, so it reaches the outer edge of the ring. Its colour comes from the issue
        // status.
        PolygonMarkupData statusData = PolygonMarkupData.CreateCircleSlice(pos, widthInPoints + stampStrokeThickness);
        statusData.eOpacity = OpacityTypeEnum.Opacity80;
        statusData.eStrokeType = LineTypeEnum.None;
        statusData.eFillColor = statusColor;

        ret.AddRange(statusData.GetRenderData());

        // A null urlString skips both the ID caption and the clickable link, leaving only the
        // stamp and status.
        if (printIssueParams.urlString != null)
        {
            // Moves along y from the centre by 0.6 × diameter, i.e. 0.1 diameter past the ring
            // edge. GetIdCaption then places the caption's edge there.
            Vector2 idCaptionTopPointPos = new Vector2(pos.x, pos.y + size.y * 0.5f * 1.2f);
            float textSize = widthInPoints * ID_LABEL_TEXT_HEIGHT_SCALE;
            RectMarkupData code_caption =
                GetIdCaption(printIssueParams.idText, idCaptionTopPointPos, textSize);
            if (code_caption != null)
            {
                ret.AddRange(code_caption.GetRenderData());
            }

            // The link area is a pinSize square centred on the stamp. Its position is converted to
            // absolute sheet units (relative × sheetSize) rather than markup units.
            Vector2 center = new Vector2(printIssueParams.pinSize, printIssueParams.pinSize);
            Vector2 spos = xRelativePos * sheetSize - center / 2f;

            VectorDocumentProcessor.MarkupData linkMarkup =
                MarkupHelper.GetHyperlinkVector(new Rect(spos, center), printIssueParams.urlString);
            ret.Add(linkMarkup);
        }

        return ret;
    }


    /// <summary>
    /// Returns null for a null or empty ID, so callers add nothing. The box is 10% larger than the
    /// measured text in both directions and has a half-opaque white fill behind blue letters.
    /// </summary>
    private static RectMarkupData GetIdCaption(string idtext, Vector2 topPos, float textHeight)
    {
        if (string.IsNullOrEmpty(idtext))
            return null;
        float width = VectorDocumentProcessor.Instance.GetTextWidth(idtext, textHeight,
            VectorDocumentProcessor.TextStyle.CondensedBold);
        Vector2 size = new Vector2(1.1f * width, 1.1f * textHeight);

        // Moves the box centre half its height along y, so topPos marks the box edge rather than
        // its middle.
        Vector2 pos = topPos + new Vector2(0, size.y * 0.5f);
        return new RectMarkupData(eRectType.TEXT, pos, size, 0, null)
        {
            eOpacity = OpacityTypeEnum.Opacity50,
            eFillColor = ColorTypeEnum.White,
            eStrokeType = LineTypeEnum.None,
            textAlignment = TextAlignmentEnum.Center,
            textStyle = TextStyleEnum.CondensedBold,
            eTextColor = ColorTypeEnum.Blue,
            text = idtext,
            textSize = textHeight,
            margins = 0,
        };
    }

    /// <summary>
    /// The size scaled, aspect kept, so that its larger side is squareSize; scale is the factor used.
    /// </summary>
    static Vector2 FitToSquare(this Vector2 size, float squareSize, out float scale)
    {
        // A 60×80 shape fitted to 40 gives scale 0.5 and size 30×40. The caller reuses scale for
        // the icon drawn on top.
        scale = squareSize / Mathf.Max(size.x, size.y);
        return size * scale;
    }

    /// <summary>
    /// Prints a clash or pin issue as a status-coloured background shape with a white icon on it.
    /// If urlString is set, it adds an ID caption and a link over the background. Shapes use
    /// absolute sheet units (relative input × sheetSize); the caption uses markup units.
    /// </summary>
    public static List<VectorDocumentProcessor.MarkupData> CreateRegularPrintMarkups(PrintIssueToPdfParams printIssueParams,
        bool isClash, bool is3D)
    {
        List<VectorDocumentProcessor.MarkupData> ret = new List<VectorDocumentProcessor.MarkupData>();
        Vector2 sheetSize = printIssueParams.sheetSize;
        Vector2 xRelativeInputPos = printIssueParams.inputPos;
        var statusColor = GetStatusEnumColor(printIssueParams.status);

        Vector2 realInput = xRelativeInputPos * sheetSize;

        float scale;

        VectorDocumentProcessor.MarkupData backgroundVector, iconVector;

        Rect backgroundRect, iconRect;

        float iconFrameHalfHeight;

        // Clash icons are centred on the input point; pins hang from it, as the else branch shows.
        if (isClash)
        {
            var shape = VectorDocumentProcessor.Instance.ClashBackgroundShape;
            Vector2 shapeDimensions = new Vector2(shape.Desc.width, shape.Desc.height);
            shapeDimensions = shapeDimensions.FitToSquare(printIssueParams.pinSize, out scale);

            // Subtracting half the fitted size puts the shape's centre on the input point.
            Vector2 shape_pos = realInput - shapeDimensions / 2f;

            backgroundVector = MarkupHelper.GetArbitraryShapeVector(shape, shape_pos, scale,
                true, OpacityTypeEnum.Opacity80, statusColor, out backgroundRect);

            var shape2 = VectorDocumentProcessor.Instance.ClashShape;
            // The inner shape uses the background's scale, not its own fit, so both keep their
            // designed proportions.
            Vector2 shape2Dimensions = new Vector2(shape2.Desc.width, shape2.Desc.height) * scale;

            Vector2 shape2_pos = realInput - shape2Dimensions / 2f;

            //no fill needed because shape2 is full anyway. But fill would solve AA issue when there is no status overlay
            iconVector = MarkupHelper.GetArbitraryShapeVector(shape2, shape2_pos,
                scale, false, OpacityTypeEnum.Opacity80, ColorTypeEnum.White, out iconRect);

            // Half the height, because a centred shape reaches only that far from the input point
            // along y.
            iconFrameHalfHeight = shapeDimensions.y / 2f;

        }
        else
        {
            //pin, located in "posInMrkpCoord" point
            var shape = VectorDocumentProcessor.Instance.PinBackgroundShape;
            Vector2 shapeDimensions = new Vector2(shape.Desc.width, shape.Desc.height);
            shapeDimensions = shapeDimensions.FitToSquare(printIssueParams.pinSize, out scale);

            // Only x is shifted by half the width. The input point sits at the middle of the
            // shape's y = 0 edge, and the whole shape lies on one side of it.
            Vector2 shapeOffsetToLeftTopCorner = new Vector2(-shapeDimensions.x / 2f, 0);
            Vector2 shape_pos = realInput + shapeOffsetToLeftTopCorner;

            backgroundVector = MarkupHelper.GetArbitraryShapeVector(shape, shape_pos, scale,
                true, OpacityTypeEnum.Opacity80, statusColor, out backgroundRect);

            VectorDocumentProcessor.Shape iconShape = is3D
                ? VectorDocumentProcessor.Instance.Pin3dShape
                : VectorDocumentProcessor.Instance.Pin2dShape;
            Vector2 iconDimensions = new Vector2(iconShape.Desc.width, iconShape.Desc.height) * scale;
            // Centres the icon in the background, then moves it 2.5 scaled shape units along y.
            Vector2 iconPos = shape_pos + shapeDimensions / 2f - iconDimensions / 2f;
            iconPos.y += scale * 2.5f;

            //no fill needed because shape2 is full anyway. But fill would solve AA issue when there is no status overlay
            iconVector = MarkupHelper.GetArbitraryShapeVector(iconShape, iconPos,
                scale, false, OpacityTypeEnum.Opacity80, ColorTypeEnum.White, out iconRect);

            // The full height is used here because the pin extends its entire height from the
            // input point, so the caption must clear all of it.
            iconFrameHalfHeight = shapeDimensions.y;

        }

        ret.Add(backgroundVector);
        ret.Add(iconVector);

        if (printIssueParams.urlString != null)
        {
            // Clears the shape by 2 sheet units, then divides by sheet width to switch into markup
            // units for the caption.
            float deskYOffset = (iconFrameHalfHeight + 2f) / sheetSize.x;

            // x is already a width fraction. y is converted as in CreateStampPrintMarkups: y ×
            // height/width, plus the offset.
            Vector2 idLabelTopPointPosInMrkpCoord = new Vector2(xRelativeInputPos.x,
                xRelativeInputPos.y * (sheetSize.y / sheetSize.x) + deskYOffset);


            // Caption height is pinSize × 0.47 in width units, e.g. 40 × 0.47 / 1000 = 0.0188.
            float codeCaptionHeight = printIssueParams.pinSize * ID_LABEL_TEXT_HEIGHT_SCALE / sheetSize.x;
            RectMarkupData code_caption =
                GetIdCaption(printIssueParams.idText, idLabelTopPointPosInMrkpCoord, codeCaptionHeight);
            if (code_caption != null)
            {
                ret.AddRange(code_caption.GetRenderData());
            }

            // The link covers the rectangle reported for the background shape, so the whole pin or
            // clash badge is clickable.
            ret.Add(MarkupHelper.GetHyperlinkVector(backgroundRect, printIssueParams.urlString));
        }

        return ret;
    }

    /// <summary>
    /// Maps issue status to the fill of the background or status slice; any value not listed falls
    /// back to red, the same as Open.
    /// </summary>
    private static ColorTypeEnum GetStatusEnumColor(vim.Marker.StatusEnum status)
    {
        switch (status)
        {
            case vim.Marker.StatusEnum.Open:
                return ColorTypeEnum.Red;
            case vim.Marker.StatusEnum.InProgress:
                return ColorTypeEnum.Orange;
            case vim.Marker.StatusEnum.Closed:
                return ColorTypeEnum.Green;
            case vim.Marker.StatusEnum.Solved:
                return ColorTypeEnum.Black;
            default:
                return ColorTypeEnum.Red;
        }
    }

    /// <summary>
    /// Grows linearly with stamp size: 0.5 gives 5.5, 1 gives 8.5.
    /// </summary>
    private static float CalculateZoomForStamp(float stampSize)
    {
        return 2.5f + 6f * stampSize;
    }

    /// <summary>
    /// Returns the zoom and the sheet's size in viewport pixels for the screenshot. The view spans
    /// STROKE_RECT_SIZE × CalculateZoomForStamp document points along the limiting axis. For
    /// stampSize 1 that is 33 × 8.5 = 280.5 points.
    /// </summary>
    public static float GetZoomForScreenshot(float stampSize, Vector2 sheetExtents, out Vector2 documentRectInViewport)
    {
        var markerSizeInDocumentPoints = STROKE_RECT_SIZE * CalculateZoomForStamp(stampSize);

        float zoom;

        // The axis with the smaller pixels-per-point ratio limits the view. For extents (1000,
        // 500), 600/1000 = 0.6 is below 400/500 = 0.8, so width wins. Zoom is then 1000 / 280.5 ≈
        // 3.57, and the viewport rect is (600 / 280.5) × (1000, 500) ≈ (2139, 1070).
        if (SnapshotSize.x / sheetExtents.x < SnapshotSize.y / sheetExtents.y)
        {
            zoom = sheetExtents.x / markerSizeInDocumentPoints;
            documentRectInViewport = (SnapshotSize.x / markerSizeInDocumentPoints) * sheetExtents;
        }
        else
        {
            zoom = sheetExtents.y / markerSizeInDocumentPoints;
            documentRectInViewport = (SnapshotSize.y / markerSizeInDocumentPoints) * sheetExtents;
        }

        return zoom;
    }

    /// <summary>
    /// Moves the view so stampPosition, given as sheet fractions, lands in the centre. x and y have
    /// opposite signs, so the y axis is flipped. With position (0.25, 0.75) and rect (2139, 1070),
    /// the offset is (535, 267.5).
    /// </summary>
    public static Vector2 GetOffsetForScreenshot(Vector2 documentRectInViewport, Vector2 stampPosition)
    {
        var offset = new Vector2(0.5f - stampPosition.x, -0.5f + stampPosition.y);
        offset.Scale(documentRectInViewport);

        return offset;
    }

    /// <summary>
    /// Public entry that takes colour and abbreviation from the creation data.
    /// </summary>
    public static VectorDocumentProcessor.SheetScreenshotParams GetScreenshotParams(SheetMarkerData sheetData,
        IStampDataForCreation stampData, float stampSize, bool visible, Vector2 sheetExtents)
    {
        return GetScreenshotParams(sheetData, stampData.colorEnum, stampData.ABR, stampSize, visible, sheetExtents);
    }

    /// <summary>
    /// Draws the stamp at the marker's sheet position. The view is centred on sheetData.viewCenter,
    /// which may differ from that position.
    /// </summary>
    private static VectorDocumentProcessor.SheetScreenshotParams GetScreenshotParams(SheetMarkerData sheetData,
        ColorTypeEnum stampColor, string stampAbr, float stampSize, bool visible, Vector2 sheetExtents)
    {
        //Issue represention (stroke)
        RectMarkupData raw_stroke, raw_text;

        // MarkupHelper turns the sheet position into markup coordinates scaled by the sheet
        // extents.
        var mrkpPos = MarkupHelper.ConvertIssue2MarkupPos(sheetData.markerPosSheet, sheetExtents);

        // sheetExtents.x acts as widthPoints, so stamp size is relative to the sheet width exactly
        // as for on-sheet stamps.
        CreateMarkups(stampColor, stampAbr, sheetExtents.x, mrkpPos, stampSize, visible,
            out raw_stroke, out raw_text);

        var data_stroke = raw_stroke.GetRenderData();
        var data_text = raw_text.GetRenderData();

        List<VectorDocumentProcessor.MarkupData> dt = new List<VectorDocumentProcessor.MarkupData>();
        dt.AddRange(data_stroke);
        dt.AddRange(data_text);

        Vector2 documentRectInViewport;
        float zoom = GetZoomForScreenshot(stampSize, sheetExtents, out documentRectInViewport);

        Vector2 offset = GetOffsetForScreenshot(documentRectInViewport, sheetData.viewCenter);

        // ImageWidth and ImageHeight match SnapshotSize, the size the zoom and offset were
        // computed for.
        return new VectorDocumentProcessor.SheetScreenshotParams
        {
            Markups = dt.ToArray(),
            Offset = offset,
            Zoom = zoom,
            ImageWidth = SnapshotSize.x,
            ImageHeight = SnapshotSize.y,
            SnapshotWidth = 231,
            SnapshotHeight = 174
        };
    }

    /// <summary>
    /// Every Change* helper below ends here, sending a one-item list to Presets.Change unless the
    /// caller defers it.
    /// </summary>
    public static void ApplyPresetChages(MarkerPreset preset)
    {
        vim.Marker.api.Presets.Change(new List<MarkerPreset> {preset});
    }

    /// <summary>
    /// A missing preset or an unset Tags field gives null, so callers can tell "not set" from "set
    /// but empty".
    /// </summary>
    public static List<string> TagsOrNull(MarkerPreset preset)
    {
        if (preset != null && (preset.IsExist(vim.Marker.Field.Tags)))
            return preset.Tags;
        return null;
    }

    /// <summary>
    /// Turns "not set" into an empty list for comparisons such as ChangeTags.
    /// </summary>
    public static List<string> NotNullTags(MarkerPreset preset)
    {
        var list = TagsOrNull(preset);
        if (list == null)
            list = new List<string>();
        return list;
    }

    /// <summary>
    /// Same rule as TagsOrNull for the Watchers field.
    /// </summary>
    public static List<string> WatchersOrNull(MarkerPreset preset)
    {
        if (preset != null && (preset.IsExist(vim.Marker.Field.Watchers)))
            return preset.Watchers;
        return null;
    }

    public static List<string> NotNullWatchers(MarkerPreset preset)
    {
        var list = WatchersOrNull(preset);
        if (list == null)
            list = new List<string>();
        return list;
    }

    /// <summary>
    /// Writes the stamp colour field only when the request differs from what the preset holds. A
    /// null colref removes the field instead of setting it. The remaining Change* methods follow
    /// this same pattern.
    /// </summary>
    public static void ChangeStampColor(MarkerPreset preset, RefNullable<ColorTypeEnum> colref)
    {
        var bit = vim.Marker.Field.StampColor;
        bool isexist = preset.IsExist(bit);
        bool isnull = (colref == null);
        // Despite its name, this is true when a change is needed. Nothing happens if the field is
        // absent and null is asked for, or if it is present and already holds that value.
        // Otherwise it is set or removed.
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && colref.Value == preset.StampColor.Convert2ColorEnum());
        if (equal)
        {
            if (colref != null)
            {
                // A colour missing from StampColors is only logged; the value is still stored on
                // the next line.
                if (!IsAllowedAsStampColor(colref.Value))
                    Debug.LogError("not allowed stampColor: " + colref.Value);
                preset.StampColor = (int) colref.Value;
            }
            else
                preset.Remove(bit);

            ApplyPresetChages(preset);
        }
    }

    public static void ChangeStampDeadline(MarkerPreset preset, DerivativeDateData dateData)
    {
        var bit = vim.Marker.Field.Deadline;
        bool isexist = preset.IsExist(bit);
        bool isnull = (dateData == null);
        // Deadlines are compared with DerivativeDateData.IsSame against the stored offset
        // converted back, and stored as a date offset.
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && dateData.IsSame(preset.DeadlineOffset.GetDateData()));
        if (equal)
        {
            if (dateData != null)
                preset.DeadlineOffset = dateData.GetVimDateOffset();
            else
                preset.Remove(bit);

            ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Same set-or-remove rule as ChangeStampColor, applied to Status.
    /// </summary>
    public static void ChangeNullableStatus(MarkerPreset preset, RefNullable<vim.Marker.StatusEnum> status)
    {
        var bit = vim.Marker.Field.Status;
        bool isexist = preset.IsExist(bit);
        bool isnull = (status == null);
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && status.Value == preset.Status);
        if (equal)
        {
            if (status != null)
                preset.Status = status.Value;
            else
                preset.Remove(bit);

            ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Same set-or-remove rule, applied to Priority.
    /// </summary>
    public static void ChangeNullablePriority(MarkerPreset preset, RefNullable<vim.Marker.PriorityEnum> priority)
    {
        var bit = vim.Marker.Field.Priority;
        bool isexist = preset.IsExist(bit);
        bool isnull = (priority == null);
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && priority.Value == preset.Priority);
        if (equal)
        {
            if (priority != null)
                preset.Priority = priority.Value;
            else
                preset.Remove(bit);

            ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// A null or empty email counts as "no assignee" and removes the field. Passing
    /// applyImmediately false lets a caller batch several edits before one ApplyPresetChages.
    /// </summary>
    public static void ChangeNullableAssignee(MarkerPreset preset, string email, bool applyImmediately = true)
    {
        var bit = vim.Marker.Field.Assigned;
        bool isexist = preset.IsExist(bit);
        bool isnull = string.IsNullOrEmpty(email);
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && email == preset.Assigned);
        if (equal)
        {
            if (!isnull)
                preset.Assigned = email;
            else
                preset.Remove(bit);
            if (applyImmediately)
                ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Same set-or-remove rule, applied to Visibility.
    /// </summary>
    internal static void ChangeNullableVisibility(MarkerPreset preset, RefNullable<vim.Marker.VisibilityEnum> isVisible)
    {
        var bit = vim.Marker.Field.Visibility;
        bool isexist = preset.IsExist(bit);
        bool isnull = (isVisible == null);
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && isVisible.Value == preset.Visibility);
        if (equal)
        {
            if (isVisible != null)
                preset.Visibility = isVisible.Value;
            else
                preset.Remove(bit);
                
            ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Normalises the abbreviation with CheckABR first. It is stored only on Node presets, only if
    /// the result is non-empty, and only if the checker (when given) reports it unused. Any other
    /// call logs a warning and changes nothing.
    /// </summary>
    public static void ChangeABR(MarkerPreset preset, string abr, IStampExistsChecker stampExistsChecker)
    {
        abr = CheckABR(abr);
        if (preset.node_role == MarkerPreset.NodeRole.Node && !string.IsNullOrEmpty(abr))
        {
            // A null checker skips the uniqueness test entirely.
            if (stampExistsChecker == null || !stampExistsChecker.IsExistsAbreviation(abr))
            {
                var bit = vim.Marker.Field.StampAbbr;
                bool isexist = preset.IsExist(bit);
                bool isnull = string.IsNullOrEmpty(abr);
                bool equal = !(isexist == false && isnull == true || isexist && !isnull && abr == preset.StampAbbr);
                if (equal)
                {
                    if (!isnull)
                        preset.StampAbbr = abr;
                    else
                        preset.Remove(bit);
                    ApplyPresetChages(preset);
                }
                return;
            }
        }
        Debug.LogWarning("strange call to ChangeABR: " + abr);
    }

    /// <summary>
    /// A null or empty title removes the field rather than storing an empty string.
    /// </summary>
    public static void ChangeTitle(MarkerPreset preset, string title)
    {
        var bit = vim.Marker.Field.Title;
        bool isexist = preset.IsExist(bit);
        bool isnull = string.IsNullOrEmpty(title);
        bool equal = !(isexist == false && isnull == true || isexist && !isnull && title == preset.Title);
        if (equal)
        {
            if (!isnull)
                preset.Title = title;
            else
                preset.Remove(bit);

            ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// An unset field compares as an empty list. Passing an empty list removes the field, and a
    /// non-empty one is stored as the given list instance.
    /// </summary>
    public static void ChangeWatchers(MarkerPreset preset, List<string> list, bool applyImmediately = true)
    {
        var bit = vim.Marker.Field.Watchers;
        if (NotNullWatchers(preset).IsSameList(list) == false)
        {
                if (list.Any())
                    preset.Watchers = list;
                else
                    preset.Remove(bit);

                if (applyImmediately)
                    ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Same rules as ChangeWatchers, applied to Tags.
    /// </summary>
    public static void ChangeTags(MarkerPreset preset, List<string> list, bool applyImmediately = true)
    {
        var bit = vim.Marker.Field.Tags;
        if (NotNullTags(preset).IsSameList(list) == false)
        {
               if (list.Any())
                    preset.Tags = list;
                else
                    preset.Remove(bit);

                if (applyImmediately)
                    ApplyPresetChages(preset);
        }
    }

    /// <summary>
    /// Uses the main preset's colour, else the parent's. If neither has one, it returns whatever
    /// Convert2ColorEnum gives for -1.
    /// </summary>
    public static ColorTypeEnum GetColorOrDefault(MarkerPreset mainPreset, MarkerPreset parentPreset)
    {
        var colval = GetColor(mainPreset, parentPreset);
        if (colval != null)
            return colval.Value;
        return ((int) -1).Convert2ColorEnum();
    }

    public static RefNullable<ColorTypeEnum> GetColor(MarkerPreset mainPreset, MarkerPreset parentPreset = null)
    {
        bool isInherited = false;
        return GetColor(mainPreset, parentPreset, out isInherited);
    }

    /// <summary>
    /// Resolves the stored int colour through the generic resolver and converts it to the enum.
    /// isInherited is true only when the colour came from the parent.
    /// </summary>
    public static RefNullable<ColorTypeEnum> GetColor(
        MarkerPreset mainPreset, MarkerPreset parentPreset, out bool isInherited)
    {
        RefNullable<int> stampColval;
        GetTotalStructSingleValue(vim.Marker.Field.StampColor, (MarkerPreset p) => p.StampColor,
            mainPreset, parentPreset, out stampColval, out isInherited);
        if (stampColval != null)
            return new RefNullable<ColorTypeEnum>(stampColval.Value.Convert2ColorEnum());
        return null;
    }

    /// <summary>
    /// Convenience form that drops the inherited flag.
    /// </summary>
    public static RefNullable<T> GetTotalStructSingleValue<T>(vim.Marker.Field bit, Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset, MarkerPreset parentPreset = null) where T : struct
    {
        RefNullable<T> totalValue;
        bool isInherited;
        GetTotalStructSingleValue(bit, getter, mainPreset, parentPreset, out totalValue, out isInherited);
        return totalValue;
    }

    /// <summary>
    /// Convenience form that drops the inherited flag.
    /// </summary>
    public static T GetTotalClassSingleValue<T>(vim.Marker.Field bit, Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset, MarkerPreset parentPreset = null) where T : class
    {
        T totalValue;
        bool isInherited;
        GetTotalClassSingleValue(bit, getter, mainPreset, parentPreset, out totalValue, out isInherited);
        return totalValue;
    }

    public static void GetTotalStructSingleValue<T>
        (vim.Marker.Field bit, Func<MarkerPreset, T> getter,
            MarkerPreset mainPreset, MarkerPreset parentPreset, out RefNullable<T> totalValue, out bool IsInherited) where T : struct
    {
        // Value types are wrapped in RefNullable so the class-based resolver can use null to mean
        // "field not set".
        GetTotalClassSingleValue(bit, (MarkerPreset p) => new RefNullable<T>(getter(p)), mainPreset, parentPreset, out totalValue, out IsInherited);
    }

    /// <summary>
    /// The getter is called only on presets whose field bit exists, so a default value from an
    /// unset field is never read.
    /// </summary>
    public static void GetTotalClassSingleValue<T>
        (vim.Marker.Field bit, Func<MarkerPreset, T> getter,
            MarkerPreset mainPreset, MarkerPreset parentPreset, out T totalValue, out bool IsInherited) where T : class
    {
        T mainValue = null;
        if (mainPreset != null)
        {
            if (mainPreset.IsExist(bit))
            {
                mainValue = getter(mainPreset);
            }
        }

        T parentValue = null;
        if (parentPreset != null)
        {
            if (parentPreset.IsExist(bit))
            {
                parentValue = getter(parentPreset);
            }
        }

        GetTotalClassSingleValue(mainValue, parentValue, out totalValue, out IsInherited);
    }

    /// <summary>
    /// The main value wins whenever it is non-null; the parent is used only as a fallback and then
    /// marks the result inherited. The parameter named parentPreset holds the parent's value.
    /// </summary>
    public static void GetTotalClassSingleValue<T>(T mainValue, T parentPreset, out T totalValue,
        out bool IsInherited) where T : class
    {
        IsInherited = false;
        if (mainValue != null)
        {
            totalValue = mainValue;
        }
        else if (parentPreset != null)
        {
            IsInherited = true;
            totalValue = parentPreset;
        }
        else
        {
            totalValue = null;
        }
    }

    /// <summary>
    /// Unlike the single-value resolvers, list fields combine main and parent entries instead of
    /// one overriding the other.
    /// </summary>
    public static List<string> GetTotalListMergeValue(vim.Marker.Field bit, Func<MarkerPreset, List<string>> getter,
        MarkerPreset mainPreset, MarkerPreset parentPreset)
    {
        HashSet<string> result = new HashSet<string>();

        List<string> mainValue = null;
        if (mainPreset != null)
        {
            if (mainPreset.IsExist(bit))
            {
                mainValue = getter(mainPreset);
            }
        }

        List<string> parentValue = null;
        if (parentPreset != null)
        {
            if (parentPreset.IsExist(bit))
            {
                parentValue = getter(parentPreset);
            }
        }


        //merge two lists: mainValue and parentPreset 
        if (mainValue != null)
            mainValue.ForEach(val => { result.Add(val); });
        if (parentValue != null)
            parentValue.ForEach(val => { result.Add(val); });

        // The HashSet drops duplicates. The order of the returned list is its enumeration order,
        // not the input order.
        return result.ToList();
    }

    /// <summary>
    /// Trims invalid path and file-name characters, colon, slashes and spaces from the ends,
    /// upper-cases the rest and keeps at most three characters. " ab/c " becomes "AB/C" and then
    /// "AB/". Inner characters are not removed.
    /// </summary>
    public static string CheckABR(string abr)
    {
        abr = abr.Trim(GetInvalidABRChars());
        abr = abr.ToUpper();
        abr = abr.Substring(0, Mathf.Min(MAX_LETTERS_IN_STAMP, abr.Length));
        return abr;
    }

    private static char[] GetInvalidABRChars()
    {
        return (new String(Path.GetInvalidPathChars()) + new String(Path.GetInvalidFileNameChars()) +
            ":\\/ ").ToCharArray();
    }

    /// <summary>
    /// Imports only after the user confirms the dialog. The optional callback runs after the import
    /// call on OK and is never called on Cancel.
    /// </summary>
    public static void ImportDefaultStampsIntoProject_WithMessage(Action onImportedDefaultStamps = null)
    {
        Action<bool> callback = delegate(bool ok)
        {
            if (ok)
            {
                ImportDefaultStampsIntoProject();
                onImportedDefaultStamps?.Invoke();
            }
        };
        MessageBoxPopup.Instance.ShowConfirmation(UserText.AreYouSureAddDefaultStamps, UserText.OK, UserText.Cancel, callback);
    }

    public static void ImportDefaultStampsIntoProject()
    {
        // The import is refused once the project holds any user-created stamp or category.
        if (Stamps.Instance.HasStampOrCategoryCreatedByUser())
        {
            Debug.LogError("Can't add default stamps to project because it already has some templates");
            return;
        }

        var presetsJsonFile = "DefaultStampTemplates.vimtmpl";
        List<MarkerPreset> importedPresets = null;
        // Starts as an error, so a branch that never reaches Import ends in the error log below.
        ResultInfo presetsInfo = new ResultInfo(Result.error, "UnexpectedError");

        // On Android, Application.dataPath points at the packaged archive. The template is read as
        // the zip entry under assets/ instead of from a file path.
        if (GlobalObservers.Is_Android.Value)
        {
            try
            {
                using (ZipFile bundle = new ZipFile(Application.dataPath)) //read from jar bundle
                {
                    ZipEntry ze;

                    var filePath = "assets/" + presetsJsonFile;
                    Debug.LogWarning("add android default stamp templates: " + filePath);

                    if ((ze = bundle.GetEntry(filePath)) != null)
                    {
                        using (Stream istream = bundle.GetInputStream(ze)) //get file
                        {
                            presetsInfo = vim.Marker.api.Presets.Import(istream, out importedPresets);
                        }
                    }
                    else
                    {
                        Debug.LogError("could not find android default stamp templates: " + filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Zip or import failures are caught and turned into an error result, so the method
                // logs rather than throws.
                presetsInfo = new ResultInfo(Result.error, ex.Message, ex);
            }
        }
        else
        {
            string presetsPath = null;
            // Standalone builds read from StreamingAssets and iOS from the Raw folder. Any other
            // platform leaves the path null and only logs.
            if (GlobalObservers.Is_Standalone.Value)
                presetsPath = Application.streamingAssetsPath;
            else if (GlobalObservers.Is_iOS.Value)
                presetsPath = Application.dataPath + "/Raw";

            if (presetsPath != null)
            {
                presetsPath = Path.Combine(presetsPath, presetsJsonFile);
                Debug.LogWarning("add default stamp templates: " + presetsPath);
                presetsInfo = vim.Marker.api.Presets.Import(presetsPath, out importedPresets);
            }
            else
            {
                Debug.LogError("could not add default stamp templates: null path");
            }
        }

        // Imported presets get fresh GUIDs before they are added, then the import is recorded in
        // statistics.
        if (presetsInfo.IsOk)
        {
            AssignNewGuids(importedPresets, out var newPresets);
            vim.Marker.api.Presets.Add(newPresets);
            Statistics.AddStat(StatActionType.StampsDefaultImported);
        }
        else
        {
            Debug.LogError("could not add default stamp templates: " + presetsInfo.info);
        }
    }

    /// <summary>
    /// The returned list holds categories first, then stamps. Presets whose role is neither Folder
    /// nor Node are dropped.
    /// </summary>
    public static void AssignNewGuids(List<MarkerPreset> presets, out List<MarkerPreset> newGuidPresets)
    {
        AssignNewGuids(presets, out newGuidPresets, out var stampsList);
        newGuidPresets.AddRange(stampsList);
    }

    /// <summary>
    /// Splits presets into stamps (Node) and categories (Folder) and gives each a new GUID. Each
    /// stamp's parent link is rewritten to its category's new GUID. For example, category old g1
    /// with stamps S1→g1 and S2→g9 ends with S1 pointing at the category's new GUID and S2
    /// parentless.
    /// </summary>
    public static void AssignNewGuids(List<MarkerPreset> presets, out List<MarkerPreset> categoriesList, out List<MarkerPreset> stampsList)
    {
        stampsList =
            presets.Where(x => x.Role == MarkerPreset.NodeRole.Node).ToList();
        categoriesList =
            presets.Where(x => x.Role == MarkerPreset.NodeRole.Folder).ToList();

        //надо собрать массив стампов у которых в поле ACTUAL_PARENT указано на какой-либо список из categoriesList
        Dictionary<Guid, List<MarkerPreset>> stampsForCategories = new Dictionary<Guid, List<MarkerPreset>>();

        // Stamps are grouped by their old parent GUID before any category is renumbered, so the
        // grouping still matches the categories' former GUIDs.
        foreach (MarkerPreset stamp in stampsList)
        {
            if (!stampsForCategories.ContainsKey(stamp.ParentGUID))
                stampsForCategories[stamp.ParentGUID] = new List<MarkerPreset>();
            stamp.AssignNewGuid();
            stampsForCategories[stamp.ParentGUID].Add(stamp);
        }

        HashSet<Guid> formerCategories = new HashSet<Guid>();

        //надо обработать найденные в списке категории
        foreach (MarkerPreset category in categoriesList)
        {
            // The old GUID is read before AssignNewGuid replaces it; it is the key linking the
            // category to its grouped stamps.
            Guid formerGUID = category.GUID;
            formerCategories.Add(formerGUID);
            category.AssignNewGuid();
            if (stampsForCategories.ContainsKey(formerGUID))
                stampsForCategories[formerGUID].ForEach(x => { x.ParentGUID = category.GUID; });
        }

        //потом все optimistical parents (указывающие на категории, которых в списке нет) сделать null-ми
        foreach (var kv in stampsForCategories)
        {
            // Groups whose parent is not among the imported categories lose both the GUID and the
            // string form of their parent link.
            if (!formerCategories.Contains(kv.Key))
            {
                kv.Value.ForEach(x =>
                {
                    x.ParentGUID = Guid.Empty;
                    x.parent_guid = String.Empty;
                });
            }
        }
    }

    public struct StampBubbleData
    {
        public string ABR;
        public Color color;
    }

    /// <summary>
    /// Unlisted values fall back to the enum name and log an error, so the UI still shows some
    /// text.
    /// </summary>
    public static string GetLocalizationString(this StampBrokenHelper.MissingType type)
    {
        switch (type)
        {
            case StampBrokenHelper.MissingType.Assignee:
                return UserText.Assignee;
            case StampBrokenHelper.MissingType.Watchers:
                return UserText.Watchers;
            case StampBrokenHelper.MissingType.Tags:
                return UserText.Tag;
            default:
                var ret = type.ToString();
                Debug.LogError("Unknown localization for StampBrokenData.MissingType." + ret);
                return ret;
        }
    }

    /// <summary>
    /// Inputs for the two print builders. sheetSize and pinSize are absolute sheet units, and a
    /// null urlString suppresses the ID caption and link.
    /// </summary>
    public struct PrintIssueToPdfParams
    {
        public vim.Marker.StatusEnum status;
        public string idText;
        public Vector2 sheetSize;
        public Vector2 inputPos; //relative to sheet
        public string urlString;
        /// <summary>
        /// Width of the printed stamp or the fitted icon square, in the same units as sheetSize.
        /// </summary>
        public int pinSize;
    }
}
