// New in the build: written from its caller (WidthByLabel).
using UnityEngine;

/// <summary>
/// Measures how much of a text fits into a width when it is cut and ended with a short sign.
/// </summary>
public static class TextShortener
{
    /// <summary>
    /// The length of the text when all of it fits into width; else the most leading characters
    /// that fit followed by shortSign (0 when even the sign alone does not fit). content is the
    /// caller's scratch content, measured with style.
    /// </summary>
    public static int EstimateVisibleSignsCount(GUIContent content, string text, float width, string shortSign, GUIStyle style)
    {
        content.text = text;
        if (style.CalcSize(content).x <= width)
            return text.Length;

        // Binary search for the longest prefix that fits with the sign.
        int low = 0, high = text.Length - 1;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            content.text = text.Substring(0, mid) + shortSign;
            if (style.CalcSize(content).x <= width)
                low = mid;
            else
                high = mid - 1;
        }
        return low;
    }
}
