// New in the build: written from its caller (FTSTextMarkups highlights the documents gallery's content search on the opened sheet).
using System;
using System.Collections.Generic;
using markup;
using UnityEngine;

/// <summary>
/// Finds the content-search phrase in the sheet's page text (case ignored) and gives a half
/// transparent yellow box over each occurrence, in the sheet's markup units (page points divided
/// by the sheet's width in points, as the page segments are).
/// </summary>
public class FoundTextHighlightMupGenerator
{
    public List<RectMarkupData> GetMarkups(string query, ISheetView sheetView)
    {
        var markups = new List<RectMarkupData>();
        // The gallery sends the query as a full-text phrase in double quotes: "abc".
        var phrase = query?.Trim().Trim('"');
        var text = sheetView?.GetPageTexts();
        if (string.IsNullOrEmpty(phrase) || string.IsNullOrEmpty(text))
            return markups;

        var selections = new List<VectorDocumentProcessor.TextSelection>();
        for (int i = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase); i >= 0; i = text.IndexOf(phrase, i + phrase.Length, StringComparison.OrdinalIgnoreCase))
        {
            selections.Add(new VectorDocumentProcessor.TextSelection { idxFirstChar = i, length = phrase.Length });
        }
        if (selections.Count == 0)
            return markups;

        var boxes = sheetView.GetBboxesForSelections(selections.ToArray());
        if (boxes == null)
            return markups;

        var width = sheetView.WidthInPoints;
        foreach (var box in boxes)
        {
            var center = new Vector2(box.left + box.right, box.top + box.bottom) * 0.5f / width;
            var size = new Vector2(Mathf.Abs(box.right - box.left), Mathf.Abs(box.bottom - box.top)) / width;
            var highlight = new RectMarkupData(eRectType.RECT, center, size, 0);
            highlight.eFillColor = ColorTypeEnum.Yellow;
            highlight.eOpacity = OpacityTypeEnum.Opacity50;
            highlight.eStrokeType = LineTypeEnum.None;
            markups.Add(highlight);
        }
        return markups;
    }
}
