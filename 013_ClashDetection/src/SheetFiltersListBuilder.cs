/*
 * Draws the shared category list as a virtualized vertical list of fixed-height rows backed by
 * view pools. Update relayouts when the list is marked dirty or when the scroll position moved,
 * checking at most once per updateInterval. A layout pass walks categories and, for expanded
 * unfiltered ones, their items. It releases rows outside the viewport plus a margin back to the
 * pool and sets the content height to the total.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SheetFiltersListBuilder : MonoBehaviour
{
    [SerializeField]
    protected int startingPool = 10;

    [SerializeField]
    protected int extraRowsCount = 2;

    [SerializeField]
    protected float updateInterval = 0.2f;

    /// <summary>
    /// Every category and item row takes exactly this height; layout positions assume it.
    /// </summary>
    private float elemHeight = 48f;

    private float lastUpdatePosition = -1;

    [NonSerialized]
    private bool isEnabled;

    [SerializeField]
    protected ScrollRect scrollView;

    private RectTransform content;

    private RectTransform scrollViewTransform;

    /// <summary>
    /// Extra margin above and below the viewport in which rows stay drawn; Awake sets it to
    /// extraRowsCount * elemHeight, 2 * 48 = 96 by default.
    /// </summary>
    private float renderDistance = 100f;

    [SerializeField]
    private bool listIsDirty;

    [SerializeField]
    private SheetFilterCategoryView categoryPrefab;

    [SerializeField]
    private SheetFilterItemView itemPrefab;

    private List<SheetFilterCategoryModel> categories = new List<SheetFilterCategoryModel>();
    private float scrollCurrentTime;

    private bool drawCategoryTopBorder;

    private float minY;

    private float maxY;

    private void Awake()
    {
        scrollViewTransform = scrollView.transform as RectTransform;
        content = scrollView.content;
        renderDistance = extraRowsCount * elemHeight;
        categoryPrefab.CreatePool(startingPool);
        itemPrefab.CreatePool(startingPool);
    }

    public bool IsActive
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
            if (isEnabled)
            {
                SetDirty();
            }
        }
    }

    /// <summary>
    /// Keeps the caller's list reference, so later changes the owner makes to it are drawn on the
    /// next dirty pass.
    /// </summary>
    public void LinkList(List<SheetFilterCategoryModel> categories)
    {
        this.categories = categories;
        SetDirty();
    }

    public void SetDirty()
    {
        listIsDirty = true;
    }

    public void Clear()
    {
        for (int c = 0; c < categories.Count; c++)
        {
            var cat = categories[c];
            cat.Release();
            cat.ReleaseItems();
        }
    }

    /// <summary>
    /// A clean list with a scroll position within 0.0001 of the last layout is skipped. Overscroll
    /// outside 0..1 is clamped before the layout runs.
    /// </summary>
    void Update()
    {
        if (!isEnabled)
        {
            return;
        }

        scrollCurrentTime -= Time.deltaTime;
        if (listIsDirty || scrollCurrentTime <= 0)
        {
            scrollCurrentTime = updateInterval;
            float normalizedPos = scrollView.verticalNormalizedPosition;
            if (!listIsDirty && Math.Abs(lastUpdatePosition - normalizedPos) < 0.0001f)
            {
                return;
            }
            else if (normalizedPos < 0 || normalizedPos > 1)
            {
                scrollView.verticalNormalizedPosition = Mathf.Clamp01(normalizedPos);
            }

            lastUpdatePosition = scrollView.verticalNormalizedPosition;

            RefreshElementsVisibility();
        }
    }

    /// <summary>
    /// Accumulates y row by row in list order. A category gets a top border unless it is the first
    /// unfiltered one, and only if no category row has been drawn since the last drawn item row.
    /// Collapsed or filtered categories give their item views back to the pool.
    /// </summary>
    private void RefreshElementsVisibility()
    {
        drawCategoryTopBorder = true;
        float topOffset = UIHelper.TopOffset(scrollView);
        minY = topOffset - renderDistance;
        maxY = topOffset + scrollViewTransform.rect.height + renderDistance;
        var firstNotFilteredIndex = categories.FindIndex(cat => !cat.isFiltered);

        float y = 0;
        for (int c = 0; c < categories.Count; c++)
        {
            var category = categories[c];
            category.DrawTopBorder = c != firstNotFilteredIndex && drawCategoryTopBorder;
            if (Repaint(category, categoryPrefab, ref y))
            {
                drawCategoryTopBorder = false;
            }

            if (category.Expanded==false || category.isFiltered)
            {
                category.ReleaseItems();
                continue;
            }

            for (int i = 0; i < category.items.Count; i++)
            {
                if (Repaint(category.items[i], itemPrefab, ref y))
                {
                    drawCategoryTopBorder = true;
                }
            }
        }
        float newHeight = y;
        var refreshAgain = false;
        // When all rows fit in the viewport the content is snapped to the top; if that moved it,
        // the list stays dirty for one more pass.
        content.sizeDelta = new Vector2(content.sizeDelta.x, newHeight);
        if (scrollViewTransform.rect.height > content.sizeDelta.y)
        {
            var oldVec = content.anchoredPosition;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
            if (oldVec != content.anchoredPosition)
            {
                refreshAgain = true;
            }
        }
        listIsDirty = refreshAgain;
    }

    /// <summary>
    /// Filtered rows are released and take no space; every other row advances y by elemHeight
    /// whether drawn or not. Example: with minY 104, a row spanning 48 to 96 ends above minY and is
    /// released. Returns whether the row was drawn.
    /// </summary>
    private bool Repaint<T>(ViewModelBase<T> item, T prefab, ref float y) where T : Component, IView5
    {
        bool wasVisible = false;
        if (item.isFiltered)
        {
            item.Release();
        }
        else
        {
            float beginAt = y;
            float endAt = y + elemHeight;
            if (endAt < minY || beginAt > maxY)
            {
                item.Release();
            }
            else
            {
                item.Repaint(prefab, content, beginAt);
                wasVisible = true;
            }
            y = endAt;
        }
        return wasVisible;
    }
}
