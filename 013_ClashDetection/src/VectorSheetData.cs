/*
 * Immutable value holding a page index, page count and rotation; only the constructor sets them,
 * and a default instance holds zeros.
 */
using ui5;
using UnityEngine.Assertions;
using UnityEngine.UI;

public struct VectorSheetData
{
    public int pageIndex { get; private set; }
    public int pagesCount { get; private set; }
    public int rotation { get; private set; }

    public VectorSheetData(int pageIndex, int pagesCount, int rotation)
    {
        this.pageIndex = pageIndex;
        this.pagesCount = pagesCount;
        this.rotation = rotation;
    }
}
