/*
 * Describes one opened native page: its handle, index and size. It fetches segment points,
 * viewports and page text on first request and caches them for later calls. Every query returns
 * null once the handle is zero. Close releases the native page only while the handle is valid,
 * then zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

using static VectorDocumentProcessor;

public sealed class VectorDocumentPageDesc
{
    public Vector2 Extents { get; }
    public IntPtr Handle { get; private set; }
    public int PageIdx { get; }

    private IReadOnlyList<PathPoint> _segmentPoints = null;
    private IEnumerable<DocumentViewport> _documentViewports = null;
    private string _pageTexts = null;

    public VectorDocumentPageDesc(IntPtr pageHandle, int pageIdx, Vector2 extents)
    {
        Handle = pageHandle;
        PageIdx = pageIdx;
        Extents = extents;
    }

    public bool IsValid => Handle != IntPtr.Zero;

    public void Close()
    {
        if (IsValid)
        {
            DoClosePage(Handle);
            Handle = IntPtr.Zero;
            _segmentPoints = null;
            _documentViewports = null;
        }
    }

    public IReadOnlyList<PathPoint> GetPageSegments()
    {
        if (!IsValid)
            return null;

        if (_segmentPoints == null)
        {
            // Later calls return the cached list without another native call.
            DoDumpPageSegments(Handle, out PathPoint[] segmentPoints);
            _segmentPoints = segmentPoints;
        }

        return _segmentPoints;
    }

    public IEnumerable<DocumentViewport> GetDocumentViewports()
    {
        if (!IsValid)
            return null;

        if (_documentViewports == null)
        {
            DoGetViewportData(Handle, out DocumentViewport[] viewports);
            _documentViewports = viewports;
        }

        return _documentViewports;
    }

    public string GetPageTexts()
    {
        if (!IsValid)
            return null;

        if (_pageTexts == null)
        {
            DoGetPageTextsUtf8(Handle, out byte[] utf8Bytes);
            // The native call returns UTF-8 bytes, which are decoded once and cached.
            _pageTexts = Encoding.UTF8.GetString(utf8Bytes);
        }

        return _pageTexts;
    }

    public IReadOnlyList<BBox> GetBboxesForSelections(TextSelection[] selections)
    {
        if (!IsValid)
            return null;

        // The result holds one box per selection, in the same order, filled by the native call;
        // nothing is cached.
        BBox[] result = new BBox[selections.Length];
        DoGetBboxesOfTextSelections(Handle, selections, result);
        return result;
    }
}
