/*
 * Creates and recycles the three cells of one search-set row, one in each linked scroll view.
 * SpawnElement places the checkbox, main and activate cells in their scroll contents, stores them
 * on the row and fills the main cell from the row's data. Recycle returns all three cells and
 * clears the row's references to them.
 */
using UnityEngine;

public class SearchSetFactory
{
    private readonly SearchSetElementCheckbox checkboxPf;
    private readonly SearchSetElementMain mainPf;
    private readonly SearchSetElementActivate activatePf;
    
    private readonly RectTransform checkboxParent;
    private readonly RectTransform mainParent;
    private readonly RectTransform activateParent;
    
    public SearchSetFactory(SearchSetViewer viewer)
    {
        checkboxPf = viewer.checkboxPrefab;
        mainPf = viewer.mainPrefab;
        activatePf = viewer.activatePrefab;

        checkboxParent = viewer.checkboxScroll.content;
        mainParent = viewer.mainScroll.content;
        activateParent = viewer.activateScroll.content;
    }
    
    public void SpawnElement(SearchSetRowPresenter row)
    {
        row.checkboxViewer = checkboxPf.Spawn(checkboxParent);
        UpdateSize(row.checkboxViewer.rectTransform);
        
        row.mainViewer = mainPf.Spawn(mainParent);
        row.mainViewer.SetData(row);
        UpdateSize(row.mainViewer.rectTransform);
        
        row.activateViewer = activatePf.Spawn(activateParent);
        UpdateSize(row.activateViewer.rectTransform);
    }
    
    private void UpdateSize(RectTransform rt)
    {
        var s = rt.sizeDelta;
        // Only the height is forced to the shared row height; the width from the prefab is kept.
        s.y = SearchSetController.ROW_HEIGHT;
        rt.sizeDelta = s;
    }

    public void Recycle(SearchSetRowPresenter row)
    {
        row.checkboxViewer.Recycle(true);
        row.checkboxViewer = null;
        // BeforeRelease runs first, so the main cell's creation blink is stopped before the cell
        // is returned.
        row.mainViewer.BeforeRelease();
        row.mainViewer.Recycle(true);
        row.mainViewer = null;
        row.activateViewer.Recycle(true);
        row.activateViewer = null;
    }
}
