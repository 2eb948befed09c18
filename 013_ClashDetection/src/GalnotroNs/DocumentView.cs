/*
 * Implements a single-page vector document view. It holds one page descriptor, turns that page's
 * path into rotated, width-normalized edges, and converts the current zoom, position and rotation
 * into render work for VectorDocumentProcessor. SetPageDesc loads the page extents and then
 * rebuilds the zoom ceiling and the segment transform. The zoom and pan overrides record whether
 * zoom changed and how many pixels the sheet moved. RenderImpl reads both to choose between
 * blitting a linked view's buffer, clearing it, or issuing a full incremental render.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using System.Collections.Generic;
using static VectorDocumentProcessor;
namespace GalnotroNs
{
    using aux;
    public sealed class DocumentView : DocumentViewBase
    {
        /// <summary>
        /// Pixel shift of the sheet rectangle caused by the last position delta. SetPositionDelta
        /// measures it and CreateBlitTask uses it as the blit offset.
        /// </summary>
        private Vector2 _delta;
        /// <summary>
        /// These are the rows of a 2x2 rotation matrix plus an offset.
        /// CalculateSegmentTransformMatrix rebuilds them and TransformPoint applies them; all three
        /// are divided by the page width in points.
        /// </summary>
        Vector2 _transformBasisX;
        Vector2 _transformBasisY;
        Vector2 _transformOffset;
        VectorDocumentPageDesc _pageDesc;



        /// <summary>
        /// Returns the visible part of the sheet as a 0..1 rectangle of the fitted sheet, with
        /// Position.x negated and Position.y not. Example: screen 1000x500 and extents 200x100 give
        /// fsheet 1000x500. At Zoom 2 and Position zero the center is (0.5, 0.5) and the size is
        /// (0.5, 0.5), so the rect is (0.25, 0.25, 0.5, 0.5).
        /// </summary>
        public override Rect GetCurrentViewUV()
        {
            var fsheet = InitialSize(new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight));
            var vp = fsheet / 2 + new Vector2(-Position.x, Position.y) / Zoom;
            vp.x /= fsheet.x;
            vp.y /= fsheet.y;
            var vs = new Vector2(UnityHelpers.ui3ScreenWidth / fsheet.x, UnityHelpers.ui3ScreenHeight / fsheet.y) / Zoom;
            return new Rect(vp - vs / 2, vs);
        }

        public override float WidthInPoints
        {
            get
            {
                // Extents stay zero until a page descriptor has been applied. In that case the
                // fallback is three quarters of the fitted sheet width rather than a real width in
                // points.
                if (Extents.x == 0 || Extents.y == 0)
                {
                    Debug.LogError("requesting sheet real size before it is loaded");
                    return InitialSize(new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight)).x * 0.75f;
                }
                return Extents.x;
            }
        }

        /// <summary>
        /// Walks the page path as consecutive point pairs and yields an edge for each pair unless
        /// the second point is a MoveTo, which starts a new subpath. Points [A, B, MoveTo C, D]
        /// yield A-B and C-D. Each endpoint goes through TransformPoint, so edges follow the
        /// current rotation and are scaled by the page width. A list with fewer than two points
        /// yields nothing.
        /// </summary>
        public override IEnumerable<Edge> GetPageSegments()
        {
            var points = _pageDesc.GetPageSegments();
            if (points == null)
                yield break;
            for (int i = 0, cnt = points.Count - 1; i < cnt; ++i)
            {
                if (points[i + 1].flag != PathPointType.MoveTo)
                {
                    var p1 = new Vector2 { x = points[i].x, y = points[i].y };
                    var p2 = new Vector2 { x = points[i + 1].x, y = points[i + 1].y };
                    p1 = TransformPoint(p1);
                    p2 = TransformPoint(p2);
                    yield return new Edge { p1 = p1, p2 = p2 };
                }
            }
        }

        public override IEnumerable<DocumentViewport> GetDocumentViewports()
        {
            return _pageDesc.GetDocumentViewports();
        }

        public override string GetPageTexts()
        {
            return _pageDesc.GetPageTexts();
        }

        public override IReadOnlyList<BBox> GetBboxesForSelections(TextSelection[] selections)
        {
            return _pageDesc.GetBboxesForSelections(selections);
        }

        /// <summary>
        /// Returns the render frame number that InnerRender stores for WaitForRendered. ZoomChanged
        /// is read and cleared first, so each zoom change affects only the next render.
        /// </summary>
        protected override int RenderImpl()
        {
            var changed = ZoomChanged;
            ZoomChanged = false;
            // Inside a link chain a cheap blit is chosen only while dragging with unchanged zoom,
            // no pending full redraw and align mode off. If the blit is chosen but LinkedDoc is
            // not a DocumentView, 0 is returned without rendering.
            if (IsDependentLink || LinkedDoc != null)
            {
                bool wellBlit = !changed && IsDragging && !forceRedrawFullView && !IsAlignMode;
                int frame = 0;
                if (LinkedDoc is DocumentView linkedDocument)
                {
                    if (wellBlit)
                    {
                        var blitTask = CreateBlitTask(linkedDocument.RenderBufferHandle);
                        frame = VectorDocumentProcessor.Instance.AsyncRender(blitTask, Texture);
                    }
                    else if (forceRedrawFullView && changed)
                    {
                        // A forced redraw that follows a zoom change clears the linked view's
                        // buffer instead of blitting it.
                        linkedDocument.AsyncClear();
                    }
                }
                if (wellBlit)
                {
                    return frame;
                }
            }
            // Full path: the zoomed sheet rectangle in viewport pixels becomes a render task, and
            // dependent views run at the LinkedSheetView priority.
            var sheetRenderArea = GetCurrentSheetRect(Viewport.size);
            var renderTask = CreateRenderTask(sheetRenderArea, true);
            var flags = IsDependentLink ? Task.Priority.LinkedSheetView : Task.Priority.Default;
            return VectorDocumentProcessor.Instance.AsyncRenderWithContinuation(renderTask, Texture, flags);
        }


        protected override void OpenPageImpl(int pageIdx, Action<OpenResultCode> onOpened)
        {
            // The callback receives the result in every case. The descriptor is applied and a full
            // redraw requested only on Success.
            VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, (VectorDocumentPageDesc pd) =>
            {
                var result = OnPageOpened(pd);
                if (result == OpenResultCode.Success)
                {
                    SetPageDesc(pd);
                    InvalidateRender();
                }
                onOpened?.Invoke(result);
            });
        }

        /// <summary>
        /// Ratio of the fit scale for fitRect to the fit scale for the viewport. Viewport 1000x500,
        /// fitRect 250x125 and extents 200x100 give 1.25 / 5 = 0.25.
        /// </summary>
        protected override float GetZoomToFit(Rect fitRect)
        {
            var ratioUi = GetPageScaleToFitInto(Viewport.size, Extents);
            var ratioFit = GetPageScaleToFitInto(fitRect.size, Extents);
            return ratioFit / ratioUi;
        }

        public override bool IsMultipage
        {
            get { return false; }
        }

        /// <summary>
        /// Set by InnerChangeZoom and cleared by RenderImpl.
        /// </summary>
        private bool ZoomChanged { get; set; }

        /// <summary>
        /// Queues a clear of this view's render buffer over the current sheet rectangle. A leader
        /// calls it on its linked view in RenderImpl.
        /// </summary>
        void AsyncClear()
        {
            var sheetRenderArea = GetCurrentSheetRect(Viewport.size);
            var renderTask = CreateRenderClearTask(sheetRenderArea);
            VectorDocumentProcessor.Instance.AsyncRender(renderTask, Texture);
        }

        /// <summary>
        /// Computes (dot(basisX, p), dot(basisY, p)) + offset, a row-major matrix multiply followed
        /// by a translation.
        /// </summary>
        Vector2 TransformPoint(Vector2 point)
        {
            return new Vector2(Vector2.Dot(_transformBasisX, point), Vector2.Dot(_transformBasisY, point)) + _transformOffset;
        }

        /// <summary>
        /// Raises maxZoom so that the page height divided by 12 is reachable; this method never
        /// lowers it. Extents.y 1200 gives 100, which is above the default 70, so maxZoom becomes
        /// 100.
        /// </summary>
        private void UpdateMaxZoom()
        {
            //page should have at least 12 vertical lines on screen
            var ratio = Extents.y / 12;
            if (ratio > maxZoom)
            {
                maxZoom = ratio;
            }
        }

        protected override void OnRotationChanged()
        {
            CalculateSegmentTransformMatrix();
        }

        /// <summary>
        /// Maps page points for Rotation values 0..3. Extents already swap width and height for odd
        /// rotations. Everything is then divided by WidthInPoints so x spans 0..1. Rotation 2 on a
        /// 200x100 page maps (50, 20) to (-50, -20) + (200, 100) = (150, 80), then to (0.75, 0.4).
        /// Extents must be set before this runs.
        /// </summary>
        void CalculateSegmentTransformMatrix()
        {
            var pageSize = Extents;
            switch (Rotation)
            {
                case 0:
                    _transformBasisX.Set(1, 0);
                    _transformBasisY.Set(0, 1);
                    _transformOffset.Set(0, 0);
                    break;
                case 1:
                    _transformBasisX.Set(0, 1);
                    _transformBasisY.Set(-1, 0);
                    _transformOffset.Set(0, pageSize.y);
                    break;
                case 2:
                    _transformBasisX.Set(-1, 0);
                    _transformBasisY.Set(0, -1);
                    _transformOffset = pageSize;
                    break;
                case 3:
                    _transformBasisX.Set(0, -1);
                    _transformBasisY.Set(1, 0);
                    _transformOffset.Set(pageSize.x, 0);
                    break;
            }
            //points, write convenience
            var dim = WidthInPoints;
            _transformBasisX /= dim;
            _transformBasisY /= dim;
            _transformOffset /= dim;
        }

        /// <summary>
        /// Always passes false for the bounds check to the base and remembers whether zoom changed;
        /// a change rules out blitting in RenderImpl.
        /// </summary>
        protected override bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
        {
            var changed = base.InnerChangeZoom(zoomValue, false);
            ZoomChanged = changed;
            return changed;
        }

        /// <summary>
        /// Samples the rounded sheet rectangle position before and after the base move. This makes
        /// _delta the whole-pixel shift actually applied, which the blit offset relies on.
        /// </summary>
        protected override void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
        {
            var currentViewport = Viewport;
            currentViewport = GetCurrentSheetRect(currentViewport.size);

            var vA = currentViewport.position;

            base.SetPositionDelta(value, finalizeBoundsCheck);
            currentViewport = Viewport;
            currentViewport = GetCurrentSheetRect(currentViewport.size);

            var vB = currentViewport.position;
            _delta = vB - vA;
        }

        /// <summary>
        /// Order matters: Extents must be assigned before UpdateMaxZoom and
        /// CalculateSegmentTransformMatrix, which both read it. Setting Page also triggers
        /// OnPageChanged.
        /// </summary>
        private void SetPageDesc(VectorDocumentPageDesc pageDesc)
        {
            _pageDesc = pageDesc;
            Page = pageDesc.PageIdx;
            Extents = pageDesc.Extents;
            UpdateMaxZoom();
            CalculateSegmentTransformMatrix();
        }

        public VectorDocumentPageDesc PageDesc => _pageDesc;

        /// <summary>
        /// The base constructor has already acquired a texture and a render buffer before the page
        /// descriptor is applied here.
        /// </summary>
        public DocumentView(DocumentTextureType textureType, VectorDocumentData data, VectorDocumentPageDesc pageDesc, IVectorTexureView view)
            : base(textureType, data, view)
        {
            SetPageDesc(pageDesc);
        }

        // C# -> C++ render params
        [NotNull]
        ImageBufferParams GetRenderParams(Rect sheetRenderArea)
        {
            // Each render is incremental and clears first, and ForceRedraw is added while a full
            // redraw is pending. The sheet rectangle is scaled from UI units to render pixels and
            // truncated to int, so x 10.5 at scale 2 starts at pixel 21. The whole texture is the
            // destination.
            var renderFlags = ERenderFlags.Incremental | ERenderFlags.Clear;
            if (forceRedrawFullView)
            {
                renderFlags |= ERenderFlags.ForceRedraw;
            }
            sheetRenderArea.min *= VectorDocumentProcessor.Instance.UiViewportScale;
            sheetRenderArea.max *= VectorDocumentProcessor.Instance.UiViewportScale;
            var renderParams = new ImageBufferParams
            {
                pageHandle = _pageDesc.Handle,
                left = (int)sheetRenderArea.xMin,
                top = (int)sheetRenderArea.yMin,
                width = (int)sheetRenderArea.width,
                height = (int)sheetRenderArea.height,
                rotation = Rotation,
                textureWidth = Texture.width,
                textureHeight = Texture.height,
                texturePointer = Texture.GetNativeTexturePtr(),
                flags = renderFlags,
                destX = 0,
                destY = 0,
                destWidth = Texture.width,
                destHeight = Texture.height,
            };
            return renderParams;
        }

        Action<RenderToken> CreateRenderClearTask(Rect sheetRenderArea)
        {
            // Parameters are captured when the task is built, not when it runs, and the task
            // finishes in a single step.
            var renderParams = GetRenderParams(sheetRenderArea);
            return delegate (RenderToken rt)
            {
                VectorDocumentProcessor.DoClearBuffer(RenderBufferHandle, renderParams);
                rt.Done = true;
            };
        }

        Action<RenderToken> CreateBlitTask([NotNull] IntPtr otherRenderBufferHandle)
        {
            // The offset is fixed at creation from the latest _delta, scaled to render pixels.
            var blitOffset = _delta * VectorDocumentProcessor.Instance.UiViewportScale;
            return delegate (RenderToken rt)
            {
                VectorDocumentProcessor.DoBlitTwoImageBuffers(RenderBufferHandle, otherRenderBufferHandle, blitOffset);
                rt.Done = true;
            };
        }

        /// <summary>
        /// Each invocation of the returned closure either starts the render or continues it,
        /// tracked by the captured firstRun. The first invocation also stamps
        /// renderDocFrameFinished with the token's frame. Done is set only when the processor
        /// reports the sheet complete, so further invocations are needed until then.
        /// </summary>
        Action<RenderToken> CreateRenderTask(Rect sheetRenderArea, bool checkOutdatedRequest)
        {
            var renderParams = GetRenderParams(sheetRenderArea);
            bool firstRun = true;
            return delegate (RenderToken rt)
            {
                // An outdated token makes the closure return without setting Done.
                if (checkOutdatedRequest && !rt.IsValid)
                {
                    return;
                }
                // Once Close has cleared the document data, the task is marked done without
                // rendering.
                if (IsValid)
                {
                    bool sheetCompleted = false;
                    if (firstRun)
                    {
                        VectorDocumentProcessor.Instance.DoRender(RenderBufferHandle, renderParams, ref sheetCompleted);
                        renderDocFrameFinished = rt.ThisFrame;
                        firstRun = false;
                    }
                    else
                    {
                        VectorDocumentProcessor.Instance.DoContinueRender(RenderBufferHandle, ref sheetCompleted);
                    }
                    rt.Done = sheetCompleted;
                }
                else
                {
                    rt.Done = true;
                }
            };
        }
    }
}
