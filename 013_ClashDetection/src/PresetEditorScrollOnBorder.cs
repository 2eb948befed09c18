/*
 * Scrolls a ScrollRect while the pointer rests near its top or bottom edge. Tick must be called
 * once per frame, and the speed is scaled by Time.deltaTime.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class PresetEditorScrollOnBorder
{
    private ScrollRect scrollRect;
    private RectTransform scrollRT;

    /// <summary>
    /// Percent of scroll area height to onBound gesture
    /// </summary>
    private float BoundScrollAreaPercent = 0.2f;
    private bool scrollTop;
    private bool scrollBot;

    public PresetEditorScrollOnBorder(ScrollRect scroll)
    {
        scrollRect = scroll;
        scrollRT = scroll.transform as RectTransform;
    }

    public void Tick()
    {
        Vector2 mousePos = UnityHelpers.AdoptUIToScreen(Input.mousePosition);

        float scrollRectHalfHeight = scrollRT.rect.height / 2f;
        // Each band is 20% of the view height. For a 500-unit view, half is 250 and each band is
        // 100, so the top band spans from centre+150 to centre+250.
        float boundHeight = scrollRectHalfHeight * 2f * BoundScrollAreaPercent;

        // The bands are built around the transform position as if the pivot were centred, in the
        // same space as the converted pointer.
        Rect topBoundArea = new Rect(
            scrollRect.transform.position.x - scrollRT.rect.width / 2f,
            scrollRect.transform.position.y + scrollRectHalfHeight - boundHeight,
            scrollRT.rect.width,
            boundHeight
            );
        Rect botBoundArea = new Rect(
            topBoundArea.x,
            scrollRect.transform.position.y - scrollRectHalfHeight,
            topBoundArea.width,
            topBoundArea.height
            );

        scrollTop = topBoundArea.Contains(mousePos);
        scrollBot = botBoundArea.Contains(mousePos);

        // Top wins when both bands match. Speed is scrollSensitivity × 10 per second: for example,
        // sensitivity 1 at 60 fps moves about 0.17 per frame.
        if (scrollTop)
        {
            UIHelper.SetTopOffset(scrollRect, UIHelper.TopOffset(scrollRect) - scrollRect.scrollSensitivity * Time.deltaTime * 10f);
        }
        else if (scrollBot)
        {
            UIHelper.SetTopOffset(scrollRect, UIHelper.TopOffset(scrollRect) + scrollRect.scrollSensitivity * Time.deltaTime * 10f);
        }
    }
}
