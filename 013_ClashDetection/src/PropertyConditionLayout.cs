/*
 * Places four condition dropdowns (category, property, operation, value) inside one rect as a
 * single row, two rows or one column. Widths come from relative units out of the space left after
 * padding and spacing: operation gets 1, value 3, and the other two 2 each. Heights come from each
 * dropdown's estimate, and only the value dropdown is given a caption, so it alone grows with
 * text. RefreshLayout stores the width and layout, places each child and writes the total height
 * to the layout element. GetEstimateHeight computes the same total for a given caption without
 * moving anything.
 */
using UnityEngine;
using UnityEngine.UI;

public class PropertyConditionLayout : MonoBehaviour
{
    #region Declarations

    public enum Layout
    {
        SingleRow,
        TwoRows,
        MultiRows
    }

    [SerializeField]
    private RectTransform rt;
    [SerializeField]
    private LayoutElement layoutElement;

    [SerializeField]
    private PropertyConditionDropdown categoryDropdown;
    [SerializeField]
    private PropertyConditionDropdown propertyDropdown;
    [SerializeField]
    private PropertyConditionDropdown operationDropdown;
    [SerializeField]
    private PropertyConditionDropdown valueDropdown;

    [SerializeField]
    private RectOffset padding;
    [SerializeField]
    private Vector2 spacing;

    [SerializeField]
    private Layout layout;

    private const int SmallRelativeWidth = 1;
    private const int NormalRelativeWidth = 2;
    private const int LargeRelativeWidth = 3;
    
    /// <summary>
    /// Width from the last public RefreshLayout call; the private overload reuses it together with
    /// the stored layout.
    /// </summary>
    private float availableWidth;

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns the height last written by RefreshLayout, not a fresh estimate.
    /// </summary>
    public float Height
    {
        get { return layoutElement.preferredHeight; }
    }

    /// <summary>
    /// Uses the given caption for the value dropdown instead of its current one, so a caller can
    /// size a row before applying that caption.
    /// </summary>
    public float GetEstimateHeight(float availableWidth, Layout layout, string valuesCaption)
    {
        float catWidth = GetWidthForChildByLayout(availableWidth, layout, categoryDropdown);
        float catHeight = categoryDropdown.GetEstimateHeight(catWidth);

        float propWidth = GetWidthForChildByLayout(availableWidth, layout, propertyDropdown);
        float propHeight = propertyDropdown.GetEstimateHeight(propWidth);

        float opWidth = GetWidthForChildByLayout(availableWidth, layout, operationDropdown);
        float opHeight = operationDropdown.GetEstimateHeight(opWidth);

        float valWidth = GetWidthForChildByLayout(availableWidth, layout, valueDropdown);
        float valHeight = valueDropdown.GetEstimateHeight(valWidth, valuesCaption);

        return GetTotalHeight(layout, catHeight, propHeight, opHeight, valHeight);
    }

    public void RefreshLayout(float availableWidth, Layout layout)
    {
        this.layout = layout;
        this.availableWidth = availableWidth;
        RefreshLayout();
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Children are placed from the top-left padding corner, with y growing more negative downward.
    /// The total height uses the children's heights as applied, not the estimates.
    /// </summary>
    private void RefreshLayout()
    {
        float posX = padding.left;
        float posY = -padding.top;

        float catWidth = GetWidthForChildByLayout(availableWidth, layout, categoryDropdown);
        float catHeight = categoryDropdown.GetEstimateHeight(catWidth);

        float propWidth = GetWidthForChildByLayout(availableWidth, layout, propertyDropdown);
        float propHeight = propertyDropdown.GetEstimateHeight(propWidth);

        float opWidth = GetWidthForChildByLayout(availableWidth, layout, operationDropdown);
        float opHeight = operationDropdown.GetEstimateHeight(opWidth);

        float valWidth = GetWidthForChildByLayout(availableWidth, layout, valueDropdown);
        float valHeight = valueDropdown.GetEstimateHeight(valWidth, valueDropdown.Caption);

        if(layout == Layout.SingleRow)
        {
            //category
            posX = RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);

            //propery
            posX = RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);

            //operation
            posX = RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);

            //value
            RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else if(layout == Layout.TwoRows)
        {
            //category and property
            posX = RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);
            RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);

            // Uses the heights just applied, so the taller of the first pair decides where the
            // second row starts.
            float firstRowHeight = categoryDropdown.Height > propertyDropdown.Height
                ? categoryDropdown.Height
                : propertyDropdown.Height;

            //operation and value
            posX = padding.left;
            posY -= (firstRowHeight + spacing.y);
            posX = RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);
            RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else if(layout == Layout.MultiRows)
        {
            //category 
            RefreshChildSizeAndPos(categoryDropdown, catWidth, catHeight, posX, posY);
            // In the column layout, x stays at the left padding, so the x returned by placement is
            // discarded.
            posY -= categoryDropdown.Height + spacing.y;

            //propery
            RefreshChildSizeAndPos(propertyDropdown, propWidth, propHeight, posX, posY);
            posY -= propertyDropdown.Height + spacing.y;

            //operation
            RefreshChildSizeAndPos(operationDropdown, opWidth, opHeight, posX, posY);
            posY -= operationDropdown.Height + spacing.y;

            //value
            RefreshChildSizeAndPos(valueDropdown, valWidth, valHeight, posX, posY);
        }
        else
        {
            Debug.LogError("Invalid layout - cannot refresh");
        }

        layoutElement.preferredHeight = GetTotalHeight(layout, 
                                                       categoryDropdown.Height,
                                                       propertyDropdown.Height, 
                                                       operationDropdown.Height,
                                                       valueDropdown.Height);
    }

    /// <summary>
    /// Returns the x where the next child in the same row starts: this child's width plus the
    /// horizontal spacing.
    /// </summary>
    private float RefreshChildSizeAndPos(PropertyConditionDropdown child, float width, float height, float posX, float posY)
    {
        child.SetSizeAndPosition(width, height, posX, posY);
        posX += (spacing.x + width);
        return posX;
    }

    /// <summary>
    /// For two rows with heights 30, 40, 30 and 50, spacing.y 6 and padding 4 top and bottom, the
    /// total is 40 + 50 + 6 + 8 = 104. An unknown layout logs an error and returns 0.
    /// </summary>
    private float GetTotalHeight(Layout layout, float catHeight, float propHeight, float opHeight, float valHeight)
    {
        float totalHeight = 0;
        if (layout == Layout.SingleRow)
        {
            totalHeight = Mathf.Max(catHeight, propHeight, opHeight, valHeight) + padding.top + padding.bottom;
        }
        else if (layout == Layout.TwoRows)
        {
            float firstRowHeight = catHeight > propHeight ? catHeight : propHeight;
            float secondRowHeight = opHeight > valHeight ? opHeight : valHeight;
            totalHeight = firstRowHeight + secondRowHeight + spacing.y + padding.top + padding.bottom;
        }
        else if (layout == Layout.MultiRows)
        {
            totalHeight = (catHeight + propHeight + opHeight + valHeight)
                          + (3 * spacing.y)     //3 spacings between 4 children
                          + padding.top + padding.bottom;
        }
        else
        {
            Debug.LogError("Invalid layout - cannot calc height");
        }
        return totalHeight;
    }

    /// <summary>
    /// A single row splits its width into 8 units (2+2+1+3) after three spacings. Two rows give 4
    /// units per row, since category plus property and operation plus value each sum to 4, after
    /// one spacing. A column gives each child the full inner width. For example, width 420,
    /// horizontal padding 20 and spacing.x 8 in a single row leave 376, or 47 per unit: 94, 94, 47
    /// and 141. Two rows leave 392, or 98 per unit: 196, 196, 98 and 294. Rounding can leave a
    /// pixel of slack.
    /// </summary>
    private float GetWidthForChildByLayout(float availableWidth, Layout layout, PropertyConditionDropdown child)
    {
        float childWidth = 0f;
        int childRelativeWidth = GetChildRelativeWidth(child);
        float recalculatedAvailableWidth = availableWidth - padding.horizontal;

        if (layout == Layout.SingleRow)
        {
            //spacing * (children count - 1)
            recalculatedAvailableWidth -= (3 * spacing.x);
            childWidth = (recalculatedAvailableWidth / 8) * childRelativeWidth;
        }
        else if (layout == Layout.TwoRows)
        {
            recalculatedAvailableWidth -= spacing.x;
            childWidth = (recalculatedAvailableWidth / 4) * childRelativeWidth;
        }
        else if (layout == Layout.MultiRows)
        {
            childWidth = recalculatedAvailableWidth;
        }
        else
        {
            Debug.LogError("Invalid layout - cannot calc child width");
        }
        return Mathf.Round(childWidth);
    }

    /// <summary>
    /// Compares by reference, so any dropdown other than operation or value gets the normal width.
    /// </summary>
    private int GetChildRelativeWidth(PropertyConditionDropdown child)
    {
        int relativeWidth;
        if (child == operationDropdown)
        {
            relativeWidth = SmallRelativeWidth;
        }
        else if (child == valueDropdown)
        {
            relativeWidth = LargeRelativeWidth;
        }
        else
        {
            relativeWidth = NormalRelativeWidth;
        }
        return relativeWidth;
    }

    #endregion
}
