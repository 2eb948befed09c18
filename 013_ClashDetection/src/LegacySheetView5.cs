/*
 * Extends the tiled sheet preview so that every position change is forwarded to the registered
 * position receivers, and a double-click raises OnDoubleClick. It also estimates the visible UV
 * rectangle from the sheet parameters; the vector-document queries return null.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class LegacySheetView5 : LegacySheetPreview5, ISheetView
{
    /// <summary>
    /// Starts with an empty handler, so raising it needs no null check.
    /// </summary>
    public event Action OnDoubleClick = () => { };

    protected override void HandlePositionChanged()
    {
        recievers.CallSheetPositionUpdated();
    }

    public override bool DoubleClick(Vector2 mouse)
    {
        OnDoubleClick();
        return true;
    }

    public void RefreshRender() { }

    SheetPositionRecievers recievers = new SheetPositionRecievers();

    public void AddPositionReciever(ISheetPositionReciever mup)
    {
        recievers.AddMarkupContainer(mup);
    }

    public void PopPositionReciever(ISheetPositionReciever mup)
    {
        recievers.PopMarkupContainer(mup);
    }

    void HandleSheetPositionUpdated()
    {
        recievers.CallSheetPositionUpdated();
    }

    /// <summary>
    /// The width in UV is 1/zoom, the height follows from the screen and sheet aspect ratios, and
    /// the rect is centred on the UV at the area centre. For example, zoom 2 on 1920x1080 with
    /// extents 2x1 gives width 0.5 and height 0.5 * 1080/1920 * 2 = 0.5625.
    /// </summary>
    public Rect GetCurrentViewUV()
    {
        var srcSize = SheetExtents;
        var pos = GetSheetParams();
        var step = 1.0f / pos.z;
        var height = step * UnityHelpers.NativeScreenHeight / (float)UnityHelpers.NativeScreenWidth * srcSize.x /
                     (float)srcSize.y;
        var posX = pos.x - step * 0.5f;
        var posY = pos.y - height * 0.5f;
        return new Rect(posX, posY, step, height);
    }

    public IVectorTexureView GetVectorTexureView()
    {
        return null;
    }
    
    public IEnumerable<Edge> GetPageSegments()
    {
        return null;
    }

    public IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports()
    {
        return null;
    }

    public string GetPageTexts()
    {
        return null;
    }

    public IReadOnlyList<VectorDocumentProcessor.BBox> GetBboxesForSelections(VectorDocumentProcessor.TextSelection[] selections)
    {
        return null;
    }
}
