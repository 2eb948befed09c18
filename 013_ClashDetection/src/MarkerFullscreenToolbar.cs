/*
 * Shows a fullscreen toolbar with close, zoom and fit buttons and the current marker's title. The
 * title's alignment depends on whether its measured size overflows the title element. The whole
 * toolbar is shown or hidden through its container.
 */
using ui.common;
using UnityEngine;

public class MarkerFullscreenToolbar : MonoBehaviour
{
    public iGUI.iGUIElement container;
    public Element close;
    [SerializeField]
    private Element issueTitle;
    public Element zoomIn, fitToScreen, zoomOut;

    /// <summary>
    /// The alignment is chosen from the measured size of the title: wider and taller gives
    /// UpperLeft, only wider gives MiddleLeft, only taller gives UpperCenter, and neither keeps
    /// MiddleCenter. A null issue clears the title.
    /// </summary>
    public void RefreshIssueTitle(MarkerComponent issue)
    {
        if (issue != null)
        {
            // This resets the alignment before measuring, so the alignment picked for an earlier,
            // longer title does not carry over.
            issueTitle.Style.alignment = TextAnchor.MiddleCenter;
            string titleString = issue.data.Title;
            GUIContent content = new GUIContent(titleString);
            Vector2 size = issueTitle.Style.CalcSize(content);
            Rect rect = issueTitle.getAbsoluteRectNonScaled();
            bool widthExceedsItem = size.x > rect.width;
            bool heightExceedsItem = size.y > rect.height;

            if (widthExceedsItem && heightExceedsItem)
            {
                issueTitle.Style.alignment = TextAnchor.UpperLeft;
            }
            else if (widthExceedsItem && !heightExceedsItem)
            {
                issueTitle.Style.alignment = TextAnchor.MiddleLeft;
            }
            else if (!widthExceedsItem && heightExceedsItem)
            {
                issueTitle.Style.alignment = TextAnchor.UpperCenter;
            }
            issueTitle.Title = titleString;
        }
        else
        {
            issueTitle.Title = string.Empty;
        }
    }

    public bool Visible
    {
        get
        {
            return container.enabled;
        }
        set
        {
            container.setEnabled(value);
        }
    }
}
