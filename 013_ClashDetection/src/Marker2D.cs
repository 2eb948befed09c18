/*
 * Sets the look of a 2D marker bubble. RefreshViewMode picks a shadow sprite, a base sprite and an
 * optional overlay sprite for the given mode. Refresh only tints the base icon by status or
 * selection. The two calls touch different properties, so they can run in either order.
 */
using iGUI;
using UnityEngine;
using UnityEngine.UI;
public class Marker2D : Issue2DBase, ISheetBubble
{
    public enum ViewMode
    {
        ISSUE,
        ISSUE_2D,
        ISSUE_3D,
        CLASH_SINGLE,
        CLASH_MULTI,
        ISSUE_2D_FROM_OTHER_SHEET
    }
    [SerializeField]
    private Sprite shadowIssue;

    [SerializeField]
    private Sprite baseIssue;

    [SerializeField]
    private Sprite shadowClash;

    [SerializeField]
    private Sprite baseClash;

    [SerializeField]
    private Sprite clashIconSingle;

    [SerializeField]
    private Sprite clashIconMultiple;

    [SerializeField]
    private Sprite otherSheetIssueIcon;

    [SerializeField]
    private Sprite issue2dIcon;

    [SerializeField]
    private Sprite issue3dIcon;

    [SerializeField]
    private Image shadowElem;

    [SerializeField]
    private Image icon;

    [SerializeField]
    private Image icon2;

    /// <summary>
    /// Selection takes priority: when isSelected is true, the status colour is ignored and the base
    /// icon takes ColorsDef.base_blue. Only icon is tinted; shadowElem and icon2 keep their
    /// colours.
    /// </summary>
    public void Refresh(Color statusColor, bool isSelected)
    {
        if (isSelected)
        {
            icon.color = ColorsDef.base_blue;
        }
        else
        {
            icon.color = statusColor;
        }
    }

    /// <summary>
    /// Issue modes use the issue shadow and base pair, and clash modes use the clash pair. The
    /// third sprite chooses the overlay. ISSUE, and any value not listed, falls to the default,
    /// which passes no overlay, so icon2 is hidden.
    /// </summary>
    public void RefreshViewMode(ViewMode mode)
    {
        switch (mode)
        {
        case ViewMode.ISSUE_2D:
            ApplyTexturesSet(shadowIssue, baseIssue, issue2dIcon);
            break;
        case ViewMode.ISSUE_3D:
            ApplyTexturesSet(shadowIssue, baseIssue, issue3dIcon);
            break;
        case ViewMode.CLASH_SINGLE:
            ApplyTexturesSet(shadowClash, baseClash, clashIconSingle);
            break;
        case ViewMode.CLASH_MULTI:
            ApplyTexturesSet(shadowClash, baseClash, clashIconMultiple);
            break;
        case ViewMode.ISSUE_2D_FROM_OTHER_SHEET:
            ApplyTexturesSet(shadowIssue, baseIssue, otherSheetIssueIcon);
            break;
        default:
            ApplyTexturesSet(shadowIssue, baseIssue);
            break;
        }
    }

    /// <summary>
    /// Whether the overlay object is active depends only on tex2 being non-null. A call with two
    /// sprites hides icon2 and leaves its previous sprite assigned rather than cleared.
    /// </summary>
    private void ApplyTexturesSet(Sprite shadowTex, Sprite tex1, Sprite tex2 = null)
    {
        SetStyleTexture(shadowElem, shadowTex);
        SetStyleTexture(icon, tex1);
        icon2.gameObject.SetActive(tex2 != null);
        if (tex2 != null)
        {
            SetStyleTexture(icon2, tex2);
        }
    }
    private void SetStyleTexture(Image elem, Sprite sprite)
    {
        elem.sprite = sprite;
    }
}
