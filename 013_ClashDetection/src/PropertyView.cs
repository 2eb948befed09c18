/*
 * Draws one name and value row of a tooltip as a pooled UI area. Repaint renames the object, lays
 * out both columns at widths the caller has already computed, fills their titles and stamps the
 * frame it was drawn in, so that an owner can release views that were not repainted this frame.
 * The width estimators measure text with each column's own style, so the caller can size the
 * columns before any row is drawn.
 */
using System;
using ui.common;
using iGUI;
using UnityEngine;

[RequireComponent(typeof (Area))]
public sealed class PropertyView : MonoBehaviour
{
    [SerializeField] private Element nameElement;
    [SerializeField] private Element valueElement;

    private Area holder;
    private const float spaceBetweenItems = 2;
    private static GUIContent estimateWidthContent = new GUIContent();

    private void Awake()
    {
        holder = GetComponent<Area>();
    }

    public void Release()
    {
        this.Recycle(true);
    }

    /// <summary>
    /// The owner compares this with Time.renderedFrameCount to find views that were not repainted
    /// in the current frame.
    /// </summary>
    public int WasRenderedInFrame { get; private set; }

    public void Repaint(int siblingIndex, float nameWidth, float valueWidth, float height, Property attribute)
    {
        name = String.Format("{0}.{1}", siblingIndex, attribute.name);

        UpdateLayout(siblingIndex, nameWidth, valueWidth, height);

        nameElement.Title = attribute.name;
        valueElement.Title = attribute.value;
        
        WasRenderedInFrame = Time.renderedFrameCount;
    }

    private void UpdateLayout(int siblingIndex, float nameWidth, float valueWidth, float height)
    {
        Rect rect = holder.rect;

        // Horizontal padding, margin and item spacing are added on top, so the columns themselves
        // get exactly nameWidth and valueWidth.
        int innerPaddings = holder.padding.horizontal + holder.margin.horizontal + holder.itemsMargin.horizontal;
        rect.x = 0;
        rect.y = siblingIndex == 0 ? 0 : spaceBetweenItems; // top spacing between items
        rect.width = nameWidth + valueWidth + innerPaddings;
        rect.height = height;

        nameElement.setWidth(nameWidth);
        valueElement.setWidth(valueWidth);

        holder.positionAndSize = rect;

        // The sibling order follows the row index, so rows stack in property order whatever order
        // the views were spawned in.
        transform.SetSiblingIndex(siblingIndex);
        holder.refreshRect();
    }

    public float EstimateNameWidth(string value)
    {
        return EstimateWidth(value, nameElement.Style);
    }

    public float EstimateValueWidth(string value)
    {
        return EstimateWidth(value, valueElement.Style);
    }

    private float EstimateWidth(string value, GUIStyle style)
    {
        // Empty text or a missing style measures as 0, so such a column does not widen the
        // tooltip.
        if (style == null || string.IsNullOrEmpty(value))
        {
            return 0;
        }

        estimateWidthContent.text = value;
        float minWidth = 0, maxWidth = 0;
        style.CalcMinMaxWidth(estimateWidthContent, out minWidth, out maxWidth);
        // The max width is the unwrapped single-line width; the owner wraps a row when this
        // exceeds the column width.
        return maxWidth;
    }
}
