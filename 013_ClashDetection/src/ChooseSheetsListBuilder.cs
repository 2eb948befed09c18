/*
 * Keeps a scrolling list of a presenter tree virtualized, so only rows near the viewport have
 * views and all other rows are released. Tick is called from outside. It runs a refresh when the
 * list is marked dirty or the scroll position has moved. RefreshVisibility walks the tree in
 * display order and sums row heights, which places the visible rows and sizes the scroll content.
 * FocusOnElement uses the same height sum, through the visible-row enumeration, to scroll a row
 * into view. Tick does nothing until IsActive is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Measurements2D;

/// <summary>
/// Used for building visible list on sheets popup 
/// </summary>
public class ChooseSheetsListBuilder {

    /// <summary>
    /// Margin above and below the viewport within which rows still get views. The constructor
    /// replaces it with five UI element heights.
    /// </summary>
    private float RenderDistance = 150f;

    private ScrollRect scroll;

    /// <summary>
    /// Holds the list object that root.Childs returned at construction. Adds and clears made on
    /// that same list are seen here, so after the tree changes the builder only needs SetDirty.
    /// </summary>
    private List<ChooseSheetsSheetPresenter> elementsList;

    /// <summary>
    /// Content height from the previous refresh, kept to detect that the total height changed.
    /// </summary>
    private float lastCalcHeight = 0f;

    public ChooseSheetsListBuilder(ChooseSheetsSheetPresenter root, ScrollRect scroll) {
        RenderDistance = 5* HelperV5.UIElementHeight;
        elementsList = root.Childs;
        this.scroll = scroll;
    }

    private bool isActive = false;

    public bool IsActive {
        get => isActive;
        set => isActive = value;
    }

    /// <summary>
    /// Normalized vertical scroll position recorded at the last refresh. Tick compares the current
    /// position against it to detect scrolling.
    /// </summary>
    private float lastContentPosition = 0f;

    private bool isDirty;

    /// <summary>
    /// Scrolls as little as needed to show the whole row. Example: a top offset of 100, a viewport
    /// of 300 and a row height of 30 give a bottom limit of 370. A row at 50 sets the top to 50, a
    /// row at 400 sets it to 400 - 300 + 30 = 130, and a row at 200 leaves the top unchanged.
    /// Filtered rows and rows under a collapsed folder give -1, and nothing scrolls.
    /// </summary>
    public void FocusOnElement(ChooseSheetsSheetPresenter presenter) {
        var positionOfElement = GetPositionOfElement(presenter);
        if(positionOfElement < 0)
            return;

        var top = UIHelper.TopOffset(scroll);
        var bottomTopOffsetPoint = top + scroll.viewport.rect.height - presenter.height;
        float newTop = -1;

        if (positionOfElement >= top && positionOfElement <= bottomTopOffsetPoint) {
            newTop = top; // do not change
        } else {
            if (positionOfElement < top) {
                newTop = positionOfElement;
            } else if (positionOfElement > bottomTopOffsetPoint) {
                newTop = positionOfElement - scroll.viewport.rect.height + presenter.height;
            }
        }

        UIHelper.SetTopOffset(scroll, newTop);
    }

    public void SetDirty() {
        isDirty = true;
    }
    private void RefreshVisibility() {
        // Puts the scroll back at the position Tick recorded, so the range below is computed from
        // that position.
        scroll.verticalNormalizedPosition = lastContentPosition;
        // Rows whose top lies between min and max get views. Example: a top offset of 400, a
        // viewport of 300 and a render distance of 150 keep rows with tops from 250 to 850.
        var min = UIHelper.TopOffset(scroll) - RenderDistance;
        var max = UIHelper.TopOffset(scroll) + scroll.viewport.rect.height + RenderDistance;
        var contentHeight = 0f;

        foreach (var presenter in elementsList) {
            contentHeight = CheckRowState(contentHeight, presenter, min, max);
        }

        if (lastCalcHeight != contentHeight) {
            lastCalcHeight = contentHeight;
            if (lastContentPosition < 0.05f) {
                //если позиция контента была 0 и нода высота изменилась то нужно посчитать ещё раз
                //потому что обнаружилась новый ряд, который добавил высоту
                SetDirty();
            }
        }

        // The height includes every unfiltered row on an expanded path, even rows without views,
        // so the scrollbar reflects the full list.
        scroll.content.sizeDelta = new Vector2(scroll.content.sizeDelta.x, contentHeight);
    }

    /// <summary>
    /// Receives this row's top as y and returns the offset below the row and its shown descendants.
    /// Filtered rows add no height and release their own views and those of their descendants. Only
    /// the row's top is tested against the bounds, so a row that starts just past max gets no view.
    /// </summary>
    private float CheckRowState(float y, ChooseSheetsSheetPresenter presenter, float min, float max, bool canDrawChilds = true) {
        float result = y;
        if (presenter.isFiltered) {
            if (presenter.IsViewExist || presenter.IsExpanded) {
                presenter.RunActionRecursive(r => r.Release());
            }
            return y;
        }

        y += presenter.height;

        var isVisible = min <= result && max >= result;
        var wasExistedBefore = presenter.IsViewExist;

        if (isVisible) {
            if (!presenter.IsViewExist) {
                presenter.Create(scroll.content);
            }
            presenter.SetPosition(0, result);
        }
        else {
            presenter.Release();
        }

        if (presenter.Childs != null && presenter.Childs.Count > 0 && canDrawChilds) {
            if (presenter.IsExpanded) {
                foreach (var row in presenter.Childs) {
                    y = CheckRowState(y, row, min, max);
                }
            } else if (!presenter.IsExpanded && wasExistedBefore) {
                foreach (var child in presenter.Childs) {
                    child.RunActionRecursive(r => r.Release());
                }
            } 
        }

        return y;
    }

    /// <summary>
    /// returns -1 if element not visible in hierarchy
    /// otherwise returns position in scroll space
    /// </summary>
    private float GetPositionOfElement(ChooseSheetsSheetPresenter element) {
        float y = 0;
        foreach (var presenter in GetEnumerationOfAllVisible()) {
            if(element == presenter)
                return y;
            // Heights are summed in the same order and under the same filter and expansion rules
            // as CheckRowState, so the result matches where the row is actually placed.
            y += presenter.height;
        }
        return -1;
    }

    /// <summary>
    /// returns enumeration of all visible sheets presenters
    /// </summary>
    private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfAllVisible() {
        foreach (var presenter in elementsList) {
            if (presenter.isFiltered)
                continue;
            foreach (var row in GetEnumerationOfSelfAndVisibleChilds(presenter)) {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Yields the node, then, only if it is expanded, its unfiltered children depth first. The node
    /// itself is yielded even when filtered, so callers skip filtered top-level nodes themselves.
    /// </summary>
    private IEnumerable<ChooseSheetsSheetPresenter> GetEnumerationOfSelfAndVisibleChilds(ChooseSheetsSheetPresenter presenter) {
        yield return presenter;
        if (!presenter.IsExpanded)
            yield break;
        if (presenter.Childs == null || presenter.Childs.Count <= 0)
            yield break;

        foreach (var child in presenter.Childs) {
            if(child.isFiltered)
                continue;

            foreach (var subChild in GetEnumerationOfSelfAndVisibleChilds(child)) {
                yield return subChild;
            }
        }
    }

    /// <summary>
    /// Очень важно, чтобы этот метод вызывался строго в Tick на стороне UI,
    /// а не в update попапа в дате
    /// </summary>
    public void Tick()
    {
        if (!IsActive) {
            return;
        }

        var contentPosition = scroll.verticalNormalizedPosition;
        // The 0.0001 threshold ignores tiny changes in the normalized position. Scrolling can
        // leave the position outside 0..1, so it is clamped before being stored.
        if (isDirty || Mathf.Abs(lastContentPosition - contentPosition) >= 0.0001f) {
            if(contentPosition < 0f || contentPosition > 1f)
                scroll.verticalNormalizedPosition = Mathf.Clamp01(contentPosition);
            isDirty = false;
            // Stored after clamping, so the next Tick compares against the value actually applied.
            lastContentPosition = scroll.verticalNormalizedPosition;
            RefreshVisibility();
        }
    }
}
