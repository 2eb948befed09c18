/*
 * Lays out the picker tree as a virtualized list in which only rows near the viewport keep spawned
 * views. Tick reruns the layout when SetDirty was called or the watched scroll position changed.
 * RefreshVisual walks the root list in pre-order and gives each shown row one ROW_HEIGHT. It
 * creates and positions rows inside the render window, releases rows outside it, and sizes the
 * content to the total height and the widest row.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetPickerListBuilder {

    /// <summary>
    /// Margin above and below the viewport within which rows stay spawned.
    /// </summary>
    private float RenderDistance = 150f;

    private bool isDirty;

    private ScrollRect scrollRect;

    private RectTransform scrollRectRectTransform;

    private List<SearchSetPickerData> linkedList;

    private float minY;

    private float maxY;

    private SSet.ScrollPositionWatcher scrollWatcher;

    public SearchSetPickerListBuilder(ScrollRect scrollRect, List<SearchSetPickerData> list) {
        this.scrollRect = scrollRect;
        this.scrollRectRectTransform = scrollRect.transform as RectTransform;
        this.scrollWatcher = new SSet.ScrollPositionWatcher(() => scrollRect.verticalNormalizedPosition, 0.0001f);
        this.linkedList = list;
    }

    public void SetDirty() {
        isDirty = true;
    }

    public void Tick() {
        if (isDirty || scrollWatcher.IsChanged()) {
            isDirty = false;
            RefreshVisual();
        }
    }

    private void RefreshVisual() {
        float width = scrollRect.viewport.rect.width;
        float height = 0f;
        // Example: a top offset of 300 and a viewport height of 400 give a window from 150 to 850,
        // and a row starting at y is kept only when 150 < y < 850.
        minY = UIHelper.TopOffset(scrollRect) - RenderDistance;
        maxY = UIHelper.TopOffset(scrollRect) + scrollRect.viewport.rect.height + RenderDistance;
        for (int i = 0; i < linkedList.Count; i++) {
            float childWidth = 0f;
            height = CheckRow(height, linkedList[i], out childWidth);
            width = Mathf.Max(childWidth, width);
        }
        scrollRect.content.sizeDelta = new Vector2(width, scrollRect.content.sizeDelta.y);
        // When SetAreaHeight reports true, the layout is marked dirty so the next Tick runs
        // another pass.
        if (UIHelper.SetAreaHeight(height, scrollRect, scrollRect.content, scrollRectRectTransform)) {
            SetDirty();
        }
    }

    private float CheckRow(float y, SearchSetPickerData data, out float width) {
        width = 0f;
        // A filtered row and its whole subtree are released and take no height.
        if (data.isFiltered) {
            data.RunActionRecursive((r) => r.Release());
            return y;
        }
        var thisPos = y;
        y += SearchSetPicker.ROW_HEIGHT;
        width = data.Width;

        var isVisible = minY < thisPos && maxY > thisPos;
        var isCreated = data.IsViewerExist;

        if (isVisible) {
            if (!isCreated) {
                data.Create();
            }
            data.SetPosition(thisPos);
        } else {
            if (isCreated) {
                data.Release();
            }
        }
        if (data.IsExpanded) {
            foreach (var child in data.children) {
                float childWidth = 0f;
                y = CheckRow(y, child, out childWidth);
                width = Mathf.Max(childWidth, width);
            }
        } else {
            // A collapsed row releases every descendant but keeps its own view.
            data.RunActionRecursive(r =>{
                if (r != data) {
                    r.Release();
                }
            });
        }
        return y;
    }

}
