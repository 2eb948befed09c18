/*
 * Keeps a list of receivers with no duplicates and notifies each one of sheet position updates.
 * Iterating from the end lets a receiver pop itself during its callback without the loop skipping
 * an entry.
 */
using System.Collections.Generic;

public class SheetPositionRecievers {
    protected List<ISheetPositionReciever> sheetControls = new List<ISheetPositionReciever>();

    public void AddMarkupContainer(ISheetPositionReciever _mupContainer) {
        if (!sheetControls.Contains(_mupContainer))
            sheetControls.Add(_mupContainer);
    }

    public void PopMarkupContainer(ISheetPositionReciever _mupContainer) {
        sheetControls.Remove(_mupContainer);
    }

    public void CallSheetPositionUpdated() {
        for (int i = sheetControls.Count - 1; i >= 0; i--)
            sheetControls[i].OnSheetPositionUpdated();
    }
}
