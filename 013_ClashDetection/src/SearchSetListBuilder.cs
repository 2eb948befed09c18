/*
 * Virtualizes the search-set tree: only rows within a margin around the viewport get cells, and
 * the rest are released. While IsActive, Tick polls the viewport height observer and the scroll
 * position. It runs a full pass only when the position moved or the dirty flag is set. That pass
 * walks the tree depth-first, gives each unfiltered row its y position and sets the content height
 * to the summed row heights. Drag and share modes are also pushed down the whole tree from here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SearchSetListBuilder
{
    private readonly SSet.LinkedScrolls linkedScrolls;
    private readonly List<SearchSetRowPresenter> elementsList;
    /// <summary>
    /// Margin beyond the viewport inside which rows are still rendered. The constructor replaces
    /// this starting value with five row heights.
    /// </summary>
    private float RenderDistance = 150f;
    private float calculatedContentsWidth = 0f;
    private float lastCalcHeight = 0f;
    private bool isActive = false;
    private float lastContentPosition = 0;
    private bool isDirty = false;
    private readonly HeightChangeObserver contentHeightChangeObs;

    public bool IsActive {
        get { return isActive; }
        set
        {
            isActive = value;  
        }
    }
    
    public event Action RefreshVisual;

    private bool hasRightsToEditSharedSearchSet => LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ManageSearchSets);
  
    public SearchSetListBuilder(List<SearchSetRowPresenter> list, SearchSetController controller, SSet.LinkedScrolls linkedScrolls)
    {
        RenderDistance = 5f * SearchSetController.ROW_HEIGHT;
        elementsList = list;
        this.linkedScrolls = linkedScrolls;
        contentHeightChangeObs = new HeightChangeObserver(linkedScrolls.mainScroll.viewport);
        contentHeightChangeObs.OnChanged += () => { SetDirty(); };
    }

    public void SetDirty()
    {
        isDirty = true;
    }

    void RefreshVisibility()
    {
        // The stored normalized position is written back before measuring, so the visible range
        // matches the position Tick just recorded.
        linkedScrolls.mainScroll.verticalNormalizedPosition = lastContentPosition;
        var min = linkedScrolls.mainScroll.TopOffset() - RenderDistance;
        var max = linkedScrolls.mainScroll.TopOffset()+ linkedScrolls.mainScroll.viewport.rect.height + RenderDistance;

        float y = 0;
        calculatedContentsWidth = 0f;
        foreach (var e in elementsList)
            y = CheckRowState(y, e, min, max);
        
        RefreshVisual?.Invoke();
        
        // When the total height changes while the view is near the bottom (normalized position
        // below 0.05), another pass is requested, because the new height shifts where that
        // position points.
        if (lastCalcHeight != y)
        {
            lastCalcHeight = y;
            if (lastContentPosition < 0.05f)
                SetDirty();
        }

        linkedScrolls.SetContentHeight(y);
    }
    
    float CheckRowState(float y, SearchSetRowPresenter row, float min, float max, bool canDrawChilds = true)
    {
        var localY = y;
        
        // A filtered row takes no height: y is returned unchanged, and any cells it still has are
        // released through RunActionRecursive.
        if (row.isFiltered)
        {
            if(row.IsViewExist) // release if rendered
                row.RunActionRecursive((r) =>{ r.Release();}, false);
            return y;   
        }

        row.LastYPos = y;
        //---------- sizes
        var calcW = 232 + 16 + (row.HierarchyLevel * 8); //232 = icons + arrowbtn + min textwidth
        if(calcW > calculatedContentsWidth)
            calculatedContentsWidth = calcW;
        
        y += SearchSetController.ROW_HEIGHT;

        // Visibility is judged by the row's top edge only, so a row whose top lies between min and
        // max is kept.
        bool isVisible = min <= localY && max >= localY;
        bool ownIsExist = row.IsViewExist;

        if (isVisible)
        {
            if (!row.IsViewExist)
                row.Create(linkedScrolls.mainScroll.content);
            
            row.SetPosition(0, localY);
        }
        else
        {
            row.Release();
        }

        // A closed row adds no height for its children. Its descendants are released only when the
        // row already had a cell before this pass.
        if (row.children.Count > 0 & canDrawChilds)
        {
            if (row.IsOpen)
            {
                foreach (var r in row.children)
                    y = CheckRowState(y, r, min, max, canDrawChilds); //all childs maybe no rendered    
            }
            else if (!row.IsOpen & ownIsExist)
            {
                foreach (var r in row.children)
                    r.RunActionRecursive((ch) => { ch.Release(); }, false);
            }
        }

        return y;
    }

    public void SetIsDraggingState(bool value)
    {
        foreach (var e in elementsList)
            SetIsDraggingRecursive(e, value);
    }

    void SetIsDraggingRecursive(SearchSetRowPresenter row, bool value)
    {
        foreach (var r in row.children)
            SetIsDraggingRecursive(r, value);
        // Dragging is allowed for a row unless it is shared and the project does not enable
        // managing search sets.
        row.SetIsDraggedMode(value, hasRightsToEditSharedSearchSet || row.isShared == false); // disable dragging for shared search set
    }

    public void SetSharedMode(bool value)
    {
        foreach (var e in elementsList)
            SetSharedModeRecursive(e, value);
    }

    void SetSharedModeRecursive(SearchSetRowPresenter row, bool value)
    {
        // Top-level folders are never filtered by share mode and are told the mode. Every other
        // row gets isFilteredByShareMode equal to the mode.
        if (row.HierarchyLevel == 0 && row.IsFolder) // directory at top of the tree dont filtered
        {
            row.isFilteredByShareMode = false;
            row.SetIsSharedMode(value);
        }
        else
        {
            row.isFilteredByShareMode = value;
        }
        
        if (row.isFiltered)//  if filtered - release
            row.Release();
        
        foreach (var r in row.children)
            SetSharedModeRecursive(r, value);
    }

    public void Tick()
    {
        if (IsActive == false) return;
        
        contentHeightChangeObs.Tick();

        var pos = linkedScrolls.mainScroll.verticalNormalizedPosition;
        if (isDirty || Mathf.Abs(lastContentPosition - pos) >= 0.0001f)
        {
            // A position outside 0..1 is clamped before it is recorded, so the stored position
            // stays in range.
            if (pos < 0 || pos > 1)
                linkedScrolls.mainScroll.verticalNormalizedPosition = Mathf.Clamp01(pos);
            
            isDirty = false;
            lastContentPosition = linkedScrolls.mainScroll.verticalNormalizedPosition;
            RefreshVisibility();
        }
    }
}
