/*
 * Lays out the shared recent-color list as a grid inside a scroll view, creating views only for
 * rows near the visible area and releasing the rest. The list arrives through LinkList. It is laid
 * out again when SetIsDirty is called, or, checked at most every 0.2 seconds, when the scroll
 * position has moved by 10 or more. The newest entry, which is last in the list, is placed first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RecentColorListBuilder : MonoBehaviour
{
    public bool IsActive = false;
    [SerializeField]
    private ScrollRect scrollRect;

    private float updateInterval = 0.2f;
    private Vector2 offsets
    {
        get
        {
            return GlobalObservers.Is_Tablet.Value ? new Vector2(0, 0) : new Vector2(1, 1);
        }
    }

    private int renderDistance = 100;
    private int elementsPerRow
    {
        get
        {
            return GlobalObservers.Is_Tablet.Value ? 6 : 7;
        }
    }
    private RectTransform content;
    private bool isDirty = false;
    private float nextUpdateTime = 0f;
    private float lastScrollPos = 0f;
    private List<RecentColorPresenter> presenters;

    private void Awake()
    {
        content = scrollRect.content;
    }

    public void LinkList(List<RecentColorPresenter> _presenters)
    {
        presenters = _presenters;
    }

    public void SetIsDirty()
    {
        isDirty = true;
    }

    private void Update()
    {
        // LinkList must have run before the first Update, because the list is read here.
        if (presenters.Count == 0)
        {
            return;
        }

        if (!IsActive)
        {
            return;
        }

        if (isDirty || nextUpdateTime <= Time.time)
        {
            nextUpdateTime = Time.time + updateInterval;
            float scrollPos = UIHelper.TopOffset(scrollRect);
            // The timer is advanced even when this check skips, so a small scroll is looked at
            // again only after the next interval.
            if (!isDirty && Mathf.Abs(scrollPos - lastScrollPos) < 10f)
            {
                return;
            }

            isDirty = false;
            lastScrollPos = scrollPos;

            RefreshVisibility();
        }
    }

    private void RefreshVisibility()
    {
        if (presenters.Count > 0)
        {
            float offset = UIHelper.TopOffset(scrollRect);
            float minOffset = offset - renderDistance;
            float maxOffset = offset + scrollRect.viewport.rect.height + renderDistance;

            float height = -1f;
            float totalHeight = 0;

            // Indices run backwards: the last presenter gets grid index 0 and the first gets Count
            // - 1.
            int i = presenters.Count - 1;

            foreach (var presenter in presenters)
            {
                if (height == -1)
                {
                    height = presenter.height;
                }

                // Column and row come from the grid index, and each cell is height plus the
                // spacing offset. Example on a phone (7 per row, height 30, spacing 1): index 9 is
                // column 2, row 1, so x = 62 and y = 31.
                float x = (i % elementsPerRow) * height + (i % elementsPerRow) * offsets.x;
                float y = Mathf.Floor((i / elementsPerRow)) * height + Mathf.Floor((i / elementsPerRow)) * offsets.y;

                RecentColorPresenter view = presenter;
                // Rows more than renderDistance outside the viewport lose their view; the rest get
                // a view and a position.
                if (y < minOffset || y > maxOffset)
                {
                    Release(view);
                }
                else
                {
                    UpdateElement(x, y, view);
                }

                i -= 1;
                totalHeight = Mathf.Max(totalHeight, y);
            }

            // The content height covers the top of the lowest row plus one cell.
            totalHeight += height;
            content.sizeDelta = new Vector2(content.sizeDelta.x, totalHeight);
        }
    }

    void Release(RecentColorPresenter presenter)
    {
        if (presenter.IsViewExist)
        {
            presenter.Release();
        }
    }

    void UpdateElement(float x, float y, RecentColorPresenter presenter)
    {
        if (!presenter.IsViewExist)
        {
            presenter.Create(content);
        }

        presenter.SetPosition(x, y);
    }
}
