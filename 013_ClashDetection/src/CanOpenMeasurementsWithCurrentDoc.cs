/*
 * Keeps a boolean evented property that is true when the getter's sheet is non-null and either has
 * viewports or custom viewports or grants the EDIT_VIEWPORTS right. It recomputes on permission
 * changes and whenever the document-change handler is called. The constructor does not compute it.
 */
using System;
using aux;

public class CanOpenMeasurementsWithCurrentDoc : EventedProperty<bool>
{
    Func<ralveto.Project.Sheet> currentDocGetter;

    public CanOpenMeasurementsWithCurrentDoc(Func<ralveto.Project.Sheet> currentDocGetter)
    {
        Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
        this.currentDocGetter = currentDocGetter;
    }

    public void OnDocumentChangeHandler()
    {
        Refresh();
    }

    void Refresh()
    {
        var doc = currentDocGetter?.Invoke();
        Value = doc != null && (SheetsHelper.SheetHasViewportsOrCustomViewports(doc ) || 
                                SheetsHelper.HasActionRights(doc, SheetsHelper.eSheetActions.EDIT_VIEWPORTS));
    }
}
