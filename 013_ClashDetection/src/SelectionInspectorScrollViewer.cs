/*
 * Shows the rows of a scrolling list, creating views only for rows near the viewport. The list of
 * row chunks is shared by reference through LinkList. On the main viewer, Update rebuilds it when
 * marked dirty, when the viewport height changes, or when the scroll position has moved at least
 * 10 units since the last rebuild. Other instances only report the scroll position and viewport
 * size.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorScrollViewer : MonoBehaviour
{
    [SerializeField] MyScroll scrollRect;
    public MyScroll ScrollRect => scrollRect;

    [SerializeField] bool isMain;

    public float Height
    {
        get => scrollRect.content.sizeDelta.y;
        set
        {
            var sizeDelta = scrollRect.content.sizeDelta;
            sizeDelta.y = value;
            scrollRect.content.sizeDelta = sizeDelta;
        }
    }

    float updateDelay;
    float curDelayTimer;
    bool needRebuild;

    /// <summary>
    /// Extra distance above and below the viewport within which rows keep their views.
    /// </summary>
    float visRange = 150;

    List<SelInspector.DataChunk<SelectionInspectorRowPresenter>> chunks = new List<SelInspector.DataChunk<SelectionInspectorRowPresenter>>();
    float lastScrollPos;
    public float ViewportHeight => scrollRect.viewport.rect.height;

    public void LinkList(List<SelInspector.DataChunk<SelectionInspectorRowPresenter>> list)
    {
        chunks = list;
    }

    float lastScrollViewPortHeight;
    public void SetDirty()
    {
        needRebuild = true;
    }

    float scrollMinBound;
    public void SetBounds(float bound)
    {
        scrollMinBound = bound;
    }

    private void Update()
    {
        // Inactive viewers skip all work, including the viewport height check.
        if (!gameObject.activeInHierarchy) return;
        CheckForScrollViewportHeightChanges();

        if (isMain)
        {
            curDelayTimer -= Time.deltaTime;
            // The dirty flag bypasses the delay timer.
            if (curDelayTimer <= 0 || needRebuild)
            {
                curDelayTimer = updateDelay;

                var scrollPosNow = GetScrollPos();

                float speed = Mathf.Abs(scrollPosNow - lastScrollPos);

                if (needRebuild || speed >= 10) // minorScroll
                {
                    needRebuild = false;
                    lastScrollPos = scrollPosNow;
                    RebuildList();
                }
            }
        }
    }

    private void CheckForScrollViewportHeightChanges()
    {
        if (lastScrollViewPortHeight != scrollRect.viewport.rect.height)
        {
            lastScrollViewPortHeight = scrollRect.viewport.rect.height;
            SetDirty();
        }
    }

    public void ForceRebuild()
    {
        RebuildList();
    }

    private void RebuildList()
    {
        // Only the main viewer builds rows, and this also applies to ForceRebuild.
        if (!isMain) return;

        float scrollPosY = GetScrollPos();

        // Example: scroll 1000 and viewport 400 give a window of 850 to 1550. A row whose top y
        // falls inside gets a view, and a row outside loses its view.
        float minAvalBorder = scrollPosY - visRange;
        float maxAvalBorder = scrollPosY + scrollRect.viewport.rect.height + visRange;

        foreach (var c in chunks)
        {
            foreach (var p in c.Datas)
            {
                float eleY = p.ID * HelperV5.UIElementHeight;
                if (eleY >= minAvalBorder && eleY <= maxAvalBorder)
                {
                    if (!p.IsViewExist)
                        p.Create();

                    p.SetPosY(eleY);
                }
                else if (p.IsViewExist)
                {
                    p.Release();
                }
            }
        }
    }

    public float GetScrollPos()
    {
        // Clamped to the range from 0 to the content height, so overscroll never gives a negative
        // or oversized position.
        return Mathf.Clamp(UIHelper.TopOffset(scrollRect), 0, scrollRect.content.rect.height);
    }

    public void SetScrollPos(float pos)
    {
        UIHelper.SetTopOffset(scrollRect, pos);
    }

    public float GetViewportHeight()
    {
        return scrollRect.viewport.rect.height;
    }
}
