/*
 * Provides the shared base for document views and a per-texture-type markup decorator.
 * MarkupsViewDecorator keeps one markup view per texture type and lets only the currently linked
 * holder change or render its markups. DocumentViewBase opens documents asynchronously through
 * VectorDocumentProcessor and shares one render buffer per texture type. It tracks zoom, position,
 * rotation and viewport; changes set renderInvalidated, and Render later calls the subclass
 * RenderImpl. Views chained with LinkUpdatesTo receive zoom, position, drag, align and
 * invalidation state from their leader, which also renders them from its own InnerRender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using static VectorDocumentProcessor;

namespace GalnotroNs
{
    using aux;

    /// <summary>
    /// Per-texture-type owner of a VectorDocumentMarkupsView whose texture is lent to one holder at
    /// a time. Changing calls check that the caller is that holder. Calls from any other holder are
    /// ignored, and the bool variants return false.
    /// </summary>
    public class MarkupsViewDecorator
    {
        public enum TextureType
        {
            None,
            Default,
            Auxillary
        }

        /// <summary>
        /// Registry behind Get; an entry is created on first request and reused for later ones.
        /// </summary>
        static readonly Dictionary<TextureType, MarkupsViewDecorator> decoratorsByTextureType
            = new Dictionary<TextureType, MarkupsViewDecorator>();

        public VectorDocumentMarkupsView MarkupsView { get; }

        markup.IMarkupTextureHolder current;

        public static MarkupsViewDecorator Get(TextureType textureType)
        {
            if (decoratorsByTextureType.TryGetValue(textureType, out var found))
                return found;
            found = new MarkupsViewDecorator(textureType);
            decoratorsByTextureType.Add(textureType, found);
            return found;
        }

        /// <summary>
        /// Each new decorator subscribes to viewport resizes so its current holder receives the
        /// reacquired texture.
        /// </summary>
        private MarkupsViewDecorator(TextureType textureType)
        {
            MarkupsView = new VectorDocumentMarkupsView(textureType);
            VectorDocumentProcessor.Instance.OnViewportResized += ViewportChanged;
        }

        public void Link(markup.IMarkupTextureHolder holder)
        {
            ChangeHolder(holder);
        }

        public bool UpdateMarkup(markup.IMarkupTextureHolder caller, markup.IVectorMarkupDrawablePart part)
        {
            if (caller == current)
            {
                MarkupsView.UpdateMarkup(part);
                return true;
            }

            return false;
        }

        public void RemoveMarkup(markup.IMarkupTextureHolder caller, markup.IVectorMarkupDrawablePart part)
        {
            if (caller == current)
            {
                MarkupsView.RemoveMarkup(part);
            }
        }

        public void Render(markup.IMarkupTextureHolder caller, Rect rect, bool renderOnContentChangeOnly)
        {
            if (caller == current)
                MarkupsView.Render(rect, renderOnContentChangeOnly);
        }

        public bool ChangeMarkupLayer(markup.IMarkupTextureHolder caller, markup.IVectorMarkupDrawablePart markupShape, int idx)
        {
            if (caller == current)
            {
                MarkupsView.ChangeMarkupLayer(markupShape, idx);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Text measurements are not restricted to the current holder.
        /// </summary>
        public void GetTextExtents(markup.IVectorMarkupDrawablePart part, Action<float, float> callback)
        {
            MarkupsView.GetTextExtents(part, callback);
        }

        public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
        {
            MarkupsView.GetTextLineExtents(text, fontSize, callback);
        }

        public void ClearMarkups(markup.IMarkupTextureHolder caller)
        {
            if (caller == current)
                MarkupsView.ClearMarkups();
        }

        /// <summary>
        /// The texture is reacquired on every resize even with no holder; it is handed over and
        /// redrawn only when a holder is linked.
        /// </summary>
        private void ViewportChanged()
        {
            var markupTexture = MarkupsView.AcquireTexture();
            if (current != null)
            {
                current.SetTexture(markupTexture);
                MarkupsView.InvalidateRender();
            }
        }

        /// <summary>
        /// Re-linking the same holder does nothing. Otherwise the old holder loses the texture, the
        /// new one (if any) receives it, and all markups are cleared, so a new holder starts empty.
        /// Passing null detaches without attaching.
        /// </summary>
        private void ChangeHolder(markup.IMarkupTextureHolder newHolder)
        {
            if (current != newHolder)
            {
                current?.SetTexture(null);
                if (newHolder != null)
                {
                    newHolder.SetTexture(MarkupsView.Texture);
                }
                MarkupsView.ClearMarkups();
                current = newHolder;
            }
        }
    }

    public abstract class DocumentViewBase
    {
        private readonly DocumentTextureType textureType;
        private readonly IVectorTexureView _view;

        /// <summary>
        /// Factory method for creating view of a document from provided data and parameters
        /// </summary>
        /// <param name="textureType">part of ui (aux or main)</param>
        /// <param name="view">view (Default3DView, UI3, etc)</param>
        /// <param name="path">path to document opened</param>
        /// <param name="pageIdx">page of document to be opened</param>
        /// <param name="multiPageView"></param>
        /// <param name="callbackDV">callback function that would be invoked after document would be opened</param>
        public static void Create(
            DocumentTextureType textureType,
            IVectorTexureView view,
            string path,
            int pageIdx,
            bool multiPageView,
            Action<OpenResultCode, DocumentViewBase> callbackDV)
        {
            // Runs once the processor has loaded the document. A view is built only for a valid
            // page. With an invalid page the document data is released, and the callback then gets
            // the processor's result with a null view.
            Action<OpenResultCode, VectorDocumentData, VectorDocumentPageDesc> openingComplete0 = delegate (OpenResultCode result, VectorDocumentData docDesc,
                VectorDocumentPageDesc pageDesc)
            {
                DocumentViewBase documentView = null;
                if (docDesc != null)
                {
                    if (pageDesc != null && pageDesc.IsValid)
                    {
                        DocumentViewBase vv;
                        if (!multiPageView)
                            vv = new DocumentView(textureType, docDesc, pageDesc, view);
                        else
                            vv = new MultipageDocumentView(textureType, docDesc, pageDesc, view);
                        documentView = vv;
                    }
                    else
                    {
                        docDesc.Release(false);
                    }
                }
                callbackDV(result, documentView);
            };
            VectorDocumentProcessor.Instance.AsyncGetDocument(path, pageIdx, openingComplete0); //should be done out of main thread strictly
        }

        /// <summary>
        /// One native render buffer per texture type, acquired on first use and shared by every
        /// view of that type.
        /// </summary>
        private static readonly Dictionary<DocumentTextureType, IntPtr> renderBufferHandles
            = new Dictionary<DocumentTextureType, IntPtr>();


        protected IntPtr RenderBufferHandle { get; }


        protected DocumentViewBase(DocumentTextureType textureType, VectorDocumentData documentDesc, IVectorTexureView view)
        {
            if (documentDesc == null)
            {
                throw new ArgumentNullException("documentDesc", "Parameter should not be null");
            }
            this.textureType = textureType;
            DocumentDesc = documentDesc;
            _view = view;
            // The page count is read once here and bounds OpenPage.
            PagesCount = documentDesc.TotalPagesCount;

            if (!renderBufferHandles.TryGetValue(textureType, out var rbh))
            {
                rbh = VectorDocumentProcessor.Instance.AcquireDocRenderBuffer();
                renderBufferHandles[textureType] = rbh;
            }
            RenderBufferHandle = rbh;
            VectorDocumentProcessor.Instance.OnViewportResized += OnViewportChanged;
            // Runs immediately, before any derived constructor body, so Extents is still zero at
            // this point.
            OnViewportChanged();
        }

        /// <summary>
        /// Check might be data valid
        /// </summary>
        /// <returns>False if document is in wrong state (deactivated or not read yet), True otherwise</returns>
        public bool IsValid
        {
            get { return DocumentDesc != null; }
        }

        /// <summary>
        /// Document data
        /// </summary>
        protected VectorDocumentData DocumentDesc { get; private set; }

        /// <summary>
        /// Deinitialize document view with document data
        /// </summary>
        public void Close()
        {
            // A second Close does nothing. Afterwards IsValid is false, so InnerRender skips
            // rendering and OpenPage reports an error.
            if (DocumentDesc == null) return;
            DocumentDesc.Release(false);
            DocumentDesc = null;
            VectorDocumentProcessor.Instance.OnViewportResized -= OnViewportChanged;
        }

        /// <summary>
        /// Path to document
        /// </summary>
        public string DocumentPath
        {
            get { return DocumentDesc?.Path; }
        }

        /// <summary>
        /// Count of pages of document
        /// </summary>
        public int PagesCount { get; }

        /// <summary>
        /// Called when page of document was changed
        /// </summary>
        protected virtual void OnPageChanged() { }

        /// <summary>
        /// Set on a view that another view links to; such a view does not render on its own Render
        /// call.
        /// </summary>
        protected bool IsDependentLink { get; private set; }

        public void SetDependentLink()
        {
            IsDependentLink = true;
        }

        public void ResetDependentLink()
        {
            IsDependentLink = false;
        }

        protected DocumentViewBase LinkedDoc { get; private set; }

        public Texture2D GetTextureOfLinkedDoc()
        {
            return LinkedDoc?.Texture;
        }

        /// <summary>
        /// Walks the chain starting at otherDoc. If the walk reaches this view the link would loop,
        /// so LinkedDoc becomes null instead, which also drops any previous link. The old target
        /// loses its dependent flag, the new one gains it, and zoom and position are pushed to it
        /// at once.
        /// </summary>
        public void LinkUpdatesTo(DocumentViewBase otherDoc)
        {
            var no = otherDoc;

            for (var d = no; d != null; d = d.LinkedDoc)
            {
                if (d == this)
                {
                    Debug.LogError("recursive link");
                    no = null;
                    break;
                }
            }

            LinkedDoc?.ResetDependentLink();
            LinkedDoc = no;
            LinkedDoc?.SetDependentLink();

            UpdateLinkedDoc();
        }

        void UpdateLinkedDoc()
        {
            UpdateLinkedDocZoom();
            UpdateLinkedDocPos();
        }

        /// <summary>
        /// Gives the linked view the same scale per point. Screen 1000x500, this page 200x100 and a
        /// linked page 400x200 give 5 / 2.5 = 2, so the linked zoom becomes 2 * Zoom.
        /// InnerChangeZoom is called directly, so the linked view raises no OnPositionChanged.
        /// </summary>
        void UpdateLinkedDocZoom()
        {
            if (LinkedDoc != null)
            {
                var ss = new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
                var ratioUi = GetPageScaleToFitInto(ss, Extents);
                var ratioFit = GetPageScaleToFitInto(ss, LinkedDoc.Extents);
                var zoomValue = ratioUi / ratioFit;

                LinkedDoc.InnerChangeZoom(zoomValue * Zoom, false);
            }
        }

        /// <summary>
        /// The linked position is this view's position plus the compare offset, converted from
        /// points to relative units and scaled by zoom.
        /// </summary>
        void UpdateLinkedDocPos()
        {
            if (LinkedDoc != null)
                LinkedDoc.ChangePosition(Position + ConvertPointsToRelative(compareOffsetPoints * Zoom), false);
        }

        /// <summary>
        /// Divides by the page's fit scale on the UI screen; near-zero input returns zero without
        /// computing a ratio. With a fit scale of 5, 50 relative units are 10 points.
        /// </summary>
        public Vector2 ConvertRelativeToPoints(Vector2 offsetRelative)
        {
            if (Mathf.Abs(offsetRelative.x) < 1e-05f && Mathf.Abs(offsetRelative.y) < 1e-05f)
            {
                return Vector2.zero;
            }

            var extentsUi = new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
            var ratio = GetPageScaleToFitInto(extentsUi, Extents);
            return offsetRelative / ratio;
        }

        /// <summary>
        /// Inverse of ConvertRelativeToPoints: multiplies by the same fit scale, so 10 points
        /// become 50 at scale 5.
        /// </summary>
        public Vector2 ConvertPointsToRelative(Vector2 offsetPoints)
        {
            if (Mathf.Abs(offsetPoints.x) < 1e-05f && Mathf.Abs(offsetPoints.y) < 1e-05f)
            {
                return Vector2.zero;
            }

            var extentsUi = new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
            var ratio = GetPageScaleToFitInto(extentsUi, Extents);
            return offsetPoints * ratio;
        }

        /// <summary>
        /// Currently shown page of document
        /// </summary>
        public int Page
        {
            get { return _pageIdx; }
            // OnPageChanged runs on every assignment, even when the index is unchanged.
            protected set
            {
                _pageIdx = value;
                OnPageChanged();
            }
        }

        private int _pageIdx = 0;

        /// <summary>
        /// Dimensions of document
        /// </summary>
        public Vector2 Extents
        {
            get
            {
                // Odd rotations swap width and height in the returned value; the stored extents
                // stay unrotated.
                if ((Rotation & 1) != 1)
                {
                    return _extents;
                }
                return new Vector2(_extents.y, _extents.x);
            }
            protected set { _extents = value; }
        }

        private Vector2 compareOffsetPoints = Vector2.zero;
        private Vector2 _extents = Vector2.zero;
        protected virtual void OnRotationChanged() { }

        /// <summary>
        /// Rotation of document
        /// </summary>
        public int Rotation { get; private set; }

        /// <summary>
        /// Set rotation of document
        /// </summary>
        /// <param name="rotation">value of rotation</param>
        public void SetRotation(int rotation)
        {
            // Sets renderInvalidated but not forceRedrawFullView, so this alone does not force a
            // full redraw.
            if (rotation == Rotation) { return; }
            Rotation = rotation;
            renderInvalidated = true;
            OnRotationChanged();
        }

        /// <summary>
        /// Position of document
        /// </summary>
        public Vector2 Position { get; private set; }

        /// <summary>
        /// Set view position of document
        /// </summary>
        /// <param name="value">voew position</param>
        /// <param name="finalizeBoundsCheck">true if bounds checks should be triggered</param>
        public void SetPosition(Vector2 value, bool finalizeBoundsCheck)
        {
            // OnPositionChanged fires only when the position actually moved.
            if (ChangePosition(value, finalizeBoundsCheck))
            {
                OnPositionChanged?.Invoke();
            }
        }

        public void AddDeltaPosition(Vector2 value, bool finalizeBoundsCheck)
        {
            SetPositionDelta(value, finalizeBoundsCheck);
        }

        /// <summary>
        /// While dragging, the linked view is only repositioned. A full redraw of it is requested
        /// only when not dragging.
        /// </summary>
        public void SetCompareOffsetPoints(Vector2 valuePoints)
        {
            compareOffsetPoints = valuePoints;
            UpdateLinkedDocPos();
            if (!IsDragging)
                LinkedDoc?.InvalidateRender();
        }

        public bool IsAlignMode { get; private set; }

        public void SetAlignMode(bool alignMode)
        {
            IsAlignMode = alignMode;
            LinkedDoc?.SetAlignMode(alignMode);
        }

        public System.Action OnPositionChanged;

        /// <summary>
        /// Change view position of document by delta value
        /// </summary>
        /// <param name="value">delta value</param>
        /// <param name="finalizeBoundsCheck">true if bounds checks should be triggered</param>
        protected virtual void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
        {
            SetPosition(Position + value, finalizeBoundsCheck);
        }

        /// <summary>
        ///  Zoom of document
        /// </summary>
        public float Zoom { get; private set; }

        /// <summary>
        /// Set document zoom
        /// </summary>
        /// <param name="value"> value of zoom</param>
        /// <param name="finalizeBoundsCheck">true if bounds checks should be triggered</param>
        public void SetZoom(float value, bool finalizeBoundsCheck)
        {
            if (InnerChangeZoom(value, finalizeBoundsCheck))
            {
                OnPositionChanged?.Invoke();
            }
        }


        /// <summary>
        /// Change zoom of document by delta value with given offset
        /// </summary>
        /// <param name="dzoom">delta value</param>
        /// <param name="inputOffset">delta offset</param>
        /// <param name="finalizeBoundsCheck">flag to trigger bounds checks</param>
        public void ChangeZoom(float dzoom, Vector2 inputOffset, bool finalizeBoundsCheck)
        {
            // Clamps the resulting zoom to [minZoom, maxZoom] and recomputes the factor. Position
            // then moves so the inputOffset point keeps its place. Zoom 1, factor 2, Position zero
            // and inputOffset (100, 0) give d = 100 * (1 - 2) = -100, so the result is zoom 2 at
            // position (-100, 0).
            dzoom = Mathf.Clamp(Zoom * dzoom, minZoom, maxZoom) / Zoom;

            var d = (inputOffset - Position) * (1 - dzoom);

            ChangeZoomAndPosition(Zoom * dzoom, Position + d, finalizeBoundsCheck);
        }

        /// <summary>
        /// Mathf.Approximately treats near-equal values as no change. A real change invalidates the
        /// render without forcing a full redraw and rescales the linked view.
        /// </summary>
        protected virtual bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
        {
            if (Mathf.Approximately(zoomValue, Zoom)) return false;
            Zoom = zoomValue;
            renderInvalidated = true;
            UpdateLinkedDocZoom();
            return true;
        }

        /// <summary>
        /// Zoom is changed without a bounds check; only the position step receives
        /// finalizeBoundsCheck. One event and one full invalidation are issued if either value
        /// changed.
        /// </summary>
        private void ChangeZoomAndPosition(float newZoom, Vector2 newPosition, bool finalizeBoundsCheck)
        {
            bool anyChanges = false;
// ReSharper disable once RedundantAssignment
            anyChanges |= InnerChangeZoom(newZoom, false);
            anyChanges |= ChangePosition(newPosition, finalizeBoundsCheck);
            if (anyChanges)
            {
                OnPositionChanged?.Invoke();
                InvalidateRender();
            }
        }

        /// <summary>
        /// Does not raise OnPositionChanged; SetPosition does that. Only renderInvalidated is set,
        /// which keeps the blit path in DocumentView.RenderImpl open during drags.
        /// </summary>
        protected bool ChangePosition(Vector2 posValue, bool finalizeBoundsCheck)
        {
            if (Mathf.Approximately(posValue.x, Position.x) && Mathf.Approximately(posValue.y, Position.y)) return false;
            InnerSetPosition(posValue, finalizeBoundsCheck);
            renderInvalidated = true;
            return true;
        }

        /// <summary>
        /// The base ignores finalizeBoundsCheck, and the linked view follows each position change.
        /// </summary>
        protected virtual void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck)
        {
            Position = newPosition;
            UpdateLinkedDocPos();
        }



        /// <summary>
        /// Current viewport boundaries. Kinda should be UI only but let it be for now
        /// </summary>
        public Rect Viewport { get; private set; }

        /// <summary>
        /// Viewport starts at the origin with the view's UI size. A texture of that size is
        /// acquired and passed to the view, then a full redraw is requested and the linked view is
        /// resynced.
        /// </summary>
        protected virtual void OnViewportChanged()
        {
            Viewport = new Rect(Vector2.zero, _view.GetUiViewportSize());
            _view.OnViewportChanged(AcquireTexture(_view.GetUiViewportSize()));
            InvalidateRender();
            UpdateLinkedDoc();
        }


        protected const float TextSizeToFitInViewPts = 12.0f;
        protected const float DefaultMaxZoom = 70.0f;
        /// <summary>
        /// Bounds that ChangeZoom clamps to; DocumentView can raise maxZoom for tall pages.
        /// </summary>
        protected const float DefaultMinZoom = 0.25f;

        protected float minZoom = DefaultMinZoom;
        protected float maxZoom = DefaultMaxZoom;

        /// <summary>
        /// Largest uniform scale at which extents fit the viewport; 1000x500 and 200x100 give
        /// min(5, 5) = 5.
        /// </summary>
        protected static float GetPageScaleToFitInto(Vector2 viewportSize, Vector2 extents)
        {
            return Math.Min(viewportSize.x / extents.x, viewportSize.y / extents.y);
        }

        /// <summary>
        /// Size in viewport pixels of the page fitted at zoom 1, with the viewport defaulting to
        /// Viewport.size. Without extents the viewport size itself is returned.
        /// </summary>
        public Vector2 InitialSize(Vector2? viewport = null)
        {
            var sheetExtent = Vector2.one;
            if (!viewport.HasValue)
                viewport = Viewport.size;
            var valueKinda = viewport.Value;
            if (Extents.x == 0 || Extents.y == 0)
            {
                return valueKinda;
            }
            var r = GetPageScaleToFitInto(valueKinda, Extents);
            sheetExtent = Extents * r;
            return sheetExtent;
        }

        /// <summary>
        /// Change document zoom and position to fit given rectangle
        /// </summary>
        /// <param name="fitRect">rectangle to fit</param>
        /// <param name="finalizeBoundsCheck">flag to trigger bounds checks</param>
        public void Fit(Rect fitRect, bool finalizeBoundsCheck)
        {
            // Zoom comes from the subclass, and the position places the center of fitRect at the
            // viewport center.
            var ratio = GetZoomToFit(fitRect);
            var point = fitRect.center - Viewport.size / 2.0f;
            ChangeZoomAndPosition(ratio, point, finalizeBoundsCheck);
        }

        protected abstract float GetZoomToFit(Rect fitRect);

        /// <summary>
        /// document's texture
        /// </summary>
        protected Texture2D Texture { get; set; }

        /// <summary>
        /// Acquire texture from vector document processor
        /// </summary>
        /// <param name="uiViewportSize">current viewport size</param>
        public Texture2D AcquireTexture(Vector2 uiViewportSize)
        {
            //ask for new resized texture from processor, it will invoke callback about resize too if needed
            Texture = VectorDocumentProcessor.Instance.AcquireDocumentTexture(textureType, uiViewportSize);
            return Texture;
        }

        protected abstract int RenderImpl();

        /// <summary>
        /// Renders only when invalidated, still valid and holding a texture. The stored frame feeds
        /// WaitForRendered, and the flags are cleared for the next change. The linked view is
        /// visited whether or not this view rendered, so a dependent renders through its leader.
        /// </summary>
        void InnerRender()
        {
            if (renderInvalidated && IsValid && Texture != null)
            {
                frame = RenderImpl();
                forceRedrawFullView = false;
                renderInvalidated = false;
                renderFirstFrameQueued = true;
            }
            LinkedDoc?.InnerRender();
        }

        public void Render()
        {
            // Dependent views are rendered by their leader's InnerRender instead.
            if (IsDependentLink) return;
            InnerRender();
        }

        protected virtual bool IsDragging { get; set; }

        public void InvalidateRender()
        {
            // Requests a full redraw down the whole chain, which also rules out blitting on the
            // next render.
            renderInvalidated = true;
            forceRedrawFullView = true;
            LinkedDoc?.InvalidateRender();
        }

        public void StartDrag()
        {
            IsDragging = true;
            LinkedDoc?.StartDrag();
        }

        public void StopDrag()
        {
            IsDragging = false;
            // Ending a drag forces a full redraw that replaces any blitted content.
            InvalidateRender();
            LinkedDoc?.StopDrag();
        }

        /// <summary>
        /// frame holds the last value returned by RenderImpl, and renderDocFrameFinished is stamped
        /// by the render task on its first run.
        /// </summary>
        int frame = 0;
        protected int renderDocFrameFinished;
        protected bool renderFirstFrameQueued;
        protected bool renderInvalidated;
        protected bool forceRedrawFullView;
        /// <summary>
        /// Coroutine that first waits for any render to be queued, then waits until
        /// renderDocFrameFinished reaches the frame returned by RenderImpl, checking once per end
        /// of frame.
        /// </summary>
        public IEnumerator WaitForRendered()
        {
            while (!renderFirstFrameQueued)
            {
                yield return new WaitForEndOfFrame();
            }
            while (frame > renderDocFrameFinished)
                yield return new WaitForEndOfFrame();
        }

        protected abstract void OpenPageImpl(int pageIdx, Action<OpenResultCode> onOpened);

        /// <summary>
        /// Open document page
        /// </summary>
        /// <param name="pageIdx">page to be opened</param>
        /// <param name="onOpened">callback to be invoked after document is opened</param>
        public void OpenPage(int pageIdx, [CanBeNull] Action<OpenResultCode> onOpened = null)
        {
            // Checks run in order: a closed view, an index outside 0..PagesCount-1, then the
            // current page, which succeeds at once without reloading.
            if (!IsValid)
            {
                onOpened?.Invoke(OpenResultCode.ErrorWhileProcessing);
                return;
            }
            if (pageIdx < 0 || PagesCount <= pageIdx)
            {
                onOpened?.Invoke(OpenResultCode.PageIndexOutOfRange);
                return;
            }
            if (pageIdx == Page)
            {
                onOpened?.Invoke(OpenResultCode.Success);
                return;
            }

            OpenPageImpl(pageIdx, onOpened);
        }

        /// <summary>
        /// Fails if the view was closed while the page loaded, or if the descriptor is missing or
        /// invalid.
        /// </summary>
        protected OpenResultCode OnPageOpened(VectorDocumentPageDesc pd)
        {
            if (!IsValid || pd == null || !pd.IsValid)
            {
                return OpenResultCode.ErrorWhileProcessing;
            }
            return OpenResultCode.Success;
        }

        /// <summary>
        /// Current viewport document rectangle
        /// </summary>
        /// <param name="viewport">viewport</param>
        /// <returns>Current viewport document rectangle</returns>
        public Rect GetCurrentSheetRect(Vector2 viewport)
        {
            // The zoomed sheet size is centered in the viewport and shifted by Position. The
            // corner is rounded to whole pixels but the size is not. Viewport 1000x500 with
            // InitialSize 1000x500, Zoom 2 and Position zero gives (-500, -250, 2000, 1000).
            var sheetWindow = InitialSize(viewport) * Zoom;
            var windowPartInPoints = (viewport - sheetWindow) / 2 + Position;
            windowPartInPoints.x = Mathf.Round(windowPartInPoints.x);
            windowPartInPoints.y = Mathf.Round(windowPartInPoints.y);
            return new Rect(windowPartInPoints, sheetWindow);
        }

        public abstract Rect GetCurrentViewUV();

        public abstract float WidthInPoints { get; }

        public abstract IEnumerable<Edge> GetPageSegments();
        public abstract IEnumerable<DocumentViewport> GetDocumentViewports();
        public abstract string GetPageTexts();
        public abstract IReadOnlyList<BBox> GetBboxesForSelections(TextSelection[] selections);

        public abstract bool IsMultipage { get; }
    }
}
