/*
 * Drawer for editable markups that republishes rect changes through OnRectChanged and can
 * temporarily remove every markup and add the same ones back later.
 */
using System;
using System.Collections.Generic;
using markup;
using GalnotroNs;

public class MeasurementMarkupShapeDrawer : MarkupsShapeDrawer5WithUI<IEditableMarkup>
{
    public MarkupsViewDecorator MarkupViewDecorator => mupView;
    
    public event Action OnRectChanged;

    private List<IEditableMarkup> hiddenMarkups = new List<IEditableMarkup>();
    
    public void DrawSelection()
    {
        InnerMarkupsDrawer<IEditableMarkup>.DrawSelection(markups);
    }

    protected override void HangleRectChanged(bool changedPosition, bool changedSize)
    {
        base.HangleRectChanged(changedPosition, changedSize);
        
        if (OnRectChanged != null)
        {
            OnRectChanged();
        }
    }
    
    /// <summary>
    /// Snapshots and clears only when markups exist, so a second call on an empty drawer keeps the
    /// earlier hidden list.
    /// </summary>
    public void HideAllMarkups()
    {
        if (markups.Count > 0)
        {
            hiddenMarkups.Clear();
            markups.ForEach(mp => hiddenMarkups.Add(mp));
            this.Clear();
        }
    }
    
    public void ShowHiddenMarkups()
    {
        // Each hidden markup is re-added with index -1, and the list is then cleared so a repeated
        // call adds nothing.
        hiddenMarkups.ForEach(mp => AddMarkup(mp, -1));
        hiddenMarkups.Clear();
    }
}
