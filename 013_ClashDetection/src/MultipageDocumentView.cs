/*
 * Lays out every page of a document as one vertical strip of rectangles scaled by the current
 * zoom. It tracks which page holds the viewport center, and redraws only the part of the viewport
 * that needs it. Position is kept relative to the current page's center, so a page change rebases
 * it. Zoom changes rebuild the page rectangles and force a full redraw. During drags a
 * pixel-rounded delta lets a render task shift the existing buffer by blitting, instead of
 * redrawing it. _invalidatedArea is written by position, zoom and viewport changes and read by
 * CreateRenderTask, which snapshots it into _prevInvalidatedArea under a lock shared with the
 * render task.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using static VectorDocumentProcessor;
using GalnotroNs;

public sealed class MultipageDocumentView : DocumentViewBase
{
	public const float PageMarginWidthInch = 0.25f;
	/// <summary>
	/// Converts the quarter-inch gap between pages into UI units once, at type initialization; for
	/// example, at 96 dpi and a ui3Scale of 1 it is 24.
	/// </summary>
	public static float PageMarginWidth { get; } = PageMarginWidthInch * Screen.dpi / UnityHelpers.ui3Scale;

	/// <summary>
	/// Treats two rects as equal when their vertical ranges overlap or touch, and orders them by y
	/// otherwise. This is what lets a binary search over the non-overlapping page strip find the
	/// page under a point.
	/// </summary>
	private sealed class YPosRectComparer : IComparer<Rect>
	{
		public int Compare(Rect left, Rect right)
		{
			if (left.yMax < right.yMin)
				return -1;
			if (left.yMin > right.yMax)
				return 1;

			return 0;
		}
	}

	private static readonly YPosRectComparer PosYRectComparer = new YPosRectComparer();

	/// <summary>
	/// Set after a render is queued; cleared by zoom changes and by jumps larger than the viewport,
	/// which force a full redraw.
	/// </summary>
	private bool _blitPossible;
	/// <summary>
	/// The last scroll delta in UI units, already rounded so that it maps to whole buffer pixels;
	/// _positionDeltaScaled holds those pixels.
	/// </summary>
	private Vector2 _positionDelta = Vector2.zero;
	private Vector2Int _positionDeltaScaled = Vector2Int.zero;

	/// <summary>
	/// Page sizes in points, one per page; _pageRects holds the same pages in UI units at the
	/// current zoom.
	/// </summary>
	private readonly Vector2[] _pagesExtentsPts;
	private readonly Rect[] _pageRects;

	/// <summary>
	/// _prevInvalidatedArea is written here and reset from inside the render task, so every access
	/// goes through _partialUpdateLock.
	/// </summary>
	private Rect _invalidatedArea;
	private Rect _prevInvalidatedArea;
	private readonly object _partialUpdateLock = new object();

	public MultipageDocumentView(DocumentTextureType textureType, VectorDocumentData documentDesc, VectorDocumentPageDesc pageDesc, IVectorTexureView view)
		:base(textureType, documentDesc, view)
	{
		// Must be assigned before UpdateMinZoom, which reads every page extent.
		_pagesExtentsPts = documentDesc.PagesExtents;

		// Allocated empty here; the rectangles are only filled by CalculatePageRects when a zoom
		// change is applied.
		_pageRects = new Rect[PagesCount];
		UpdateMinZoom();

		Page = pageDesc.PageIdx;
	}

	public override Rect GetCurrentViewUV()
	{
		throw new NotSupportedException();
	}

	public override float WidthInPoints
	{
		get { throw new NotSupportedException(); }
	}

	public override IEnumerable<Edge> GetPageSegments()
	{
		throw new NotSupportedException();
	}

	public override IEnumerable<DocumentViewport> GetDocumentViewports()
	{
		throw new NotSupportedException();
	}

	public override string GetPageTexts()
	{
		throw new NotSupportedException();
	}

	public override IReadOnlyList<BBox> GetBboxesForSelections(TextSelection[] selections)
	{
		throw new NotSupportedException();
	}

	protected override void OnPageChanged()
	{
		// Extents follows the size in points of whichever page is current.
		Extents = _pagesExtentsPts[Page];
	}

	protected override void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck)
	{
		var correctedPosition = newPosition;

		// Apply bounds check (try to fit)
		if (finalizeBoundsCheck)
		{
			// Only a vertical correction is ever returned, so horizontal position is left as
			// requested.
			correctedPosition += CalculateOffsetToSuitInBounds(correctedPosition);
		}

		var viewportCenter = GetViewportCenter(correctedPosition);
		// Finds the page under the viewport center in strip coordinates, using the corrected
		// position.
		var pageIdx = CalculateNewPage(viewportCenter);
		if (pageIdx != Page)
		{
			Page = pageIdx;

			// Position corection when current page has changed
			correctedPosition = _pageRects[Page].center - viewportCenter;
		}

		base.InnerSetPosition(correctedPosition, finalizeBoundsCheck);

		// Any direct position set invalidates the whole viewport, so the next render redraws
		// fully.
		_invalidatedArea = Viewport;
	}

	protected override bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
	{
		// The bounds check is deferred because it needs page rectangles recomputed for the new
		// zoom.
		var applied = base.InnerChangeZoom(zoomValue, false);

		if (applied)
		{
			CalculatePageRects();
			_blitPossible = false;
			_invalidatedArea = Viewport;
		}

		if (finalizeBoundsCheck)
		{
			// When finalizing, the returned value becomes the result of the position change, not
			// of the zoom change.
			applied = ChangePosition(Position + CalculateOffsetToSuitInBounds(Position), false);
		}

		return applied;
	}

	
	protected override int RenderImpl()
	{
		var renderTask = CreateRenderTask();
		// CreateRenderTask has already read the old flag, so this only enables blitting for later
		// renders.
		_blitPossible = true;
		return VectorDocumentProcessor.Instance.AsyncRender(renderTask, Texture);
	}

	protected override void OpenPageImpl(int pageIdx, Action<VectorDocumentProcessor.OpenResultCode> onOpened)
	{
		VectorDocumentProcessor.Instance.AsyncGetPage(DocumentPath, pageIdx, (pd) =>
		{
			var result = OnPageOpened(pd);
			if (result == VectorDocumentProcessor.OpenResultCode.Success)
			{
				// The page index changes and a render is requested only on success; the callback
				// gets the result either way.
				Page = pageIdx;

				InvalidateRender();
			}

			onOpened?.Invoke(result);
		});
	}

	protected override float GetZoomToFit(Rect fitRect)
	{
		// Fits the current page only, not the whole strip.
		return GetZoomToFit(fitRect, Extents);
	}
	
	public override bool IsMultipage => true;

	protected override void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
	{
		var correctedDelta = value;

		// Apply bounds check (try to fit)
		if (finalizeBoundsCheck)
		{
			correctedDelta += CalculateOffsetToSuitInBounds(correctedDelta + Position);
		}

		// Rounds the delta to whole buffer pixels and back. For example, 10.3 at UiViewportScale 2
		// is 20.6, rounds to 21 pixels, and is stored as 10.5 UI units. The blit shift and the
		// stored delta therefore match exactly.
		var deltaFinal = correctedDelta * VectorDocumentProcessor.Instance.UiViewportScale;
		_positionDeltaScaled = new Vector2Int(Mathf.RoundToInt(deltaFinal.x), Mathf.RoundToInt(deltaFinal.y));

		correctedDelta = (Vector2)_positionDeltaScaled;
		correctedDelta /= VectorDocumentProcessor.Instance.UiViewportScale;
		_positionDelta = correctedDelta;

		base.SetPositionDelta(correctedDelta, false);

		UpdateInvalidatedArea();
	}

	protected override void OnViewportChanged()
	{
		base.OnViewportChanged();

		_invalidatedArea = Viewport;
	}

	private static float GetZoomToFit(Rect fitRect, Vector2 extents)
	{
		// A zoom of 1 means 72 points per inch at Screen.dpi, the same scale that
		// CalculatePageRects applies.
		return GetPageScaleToFitInto(fitRect.size, extents) / Screen.dpi * 72f;
	}

	private Vector2 CalculateOffsetToSuitInBounds(Vector2 position)
	{
		var newPosY = 0F;
		var viewport = Viewport;
		// Places the viewport as it would sit at the candidate position, so yMinPos is its top
		// relative to the first page's top and yMaxPos is its bottom relative to the last page's
		// bottom.
		viewport.center = _pageRects[Page].center - position;
		var yMinPos = viewport.yMin - _pageRects[0].yMin;
		var yMaxPos = viewport.yMax - _pageRects[_pageRects.Length - 1].yMax;


		// Ad hoc constants! Add margins to fit.
		const float marginTop = 194.0f;
		const float marginBottom = -128.0f;
		yMinPos += marginTop;
		yMaxPos += marginBottom;


		// Returns the shift to add to the position; a negative value moves the viewport down. For
		// example, yMinPos -40 with yMaxPos -100 gives -40, while yMinPos -40 with yMaxPos -10
		// gives their midpoint, -25.
		if (yMinPos < 0 && yMaxPos > 0)
			newPosY = (yMinPos + yMaxPos) * 0.5f;
		else if (yMinPos < 0)
		{
			if (yMaxPos - yMinPos > 0)
				newPosY = (yMinPos + yMaxPos) * 0.5f;
			else
				newPosY = yMinPos;
		}
		else if (yMaxPos > 0)
		{
			if (yMinPos - yMaxPos < 0)
				newPosY = (yMinPos + yMaxPos) * 0.5f;
			else
				newPosY = yMaxPos;
		}

		// The x component is always zero.
		return new Vector2(0, newPosY);
	}

	private void UpdateMinZoom()
	{
		var maxSize = Vector2.zero;
		Array.ForEach(_pagesExtentsPts, (item) =>
		{
			// Takes the component-wise maximum, so width and height may come from different pages.
			maxSize = Vector2.Max(maxSize, item);
		});

		// Allows zooming out to a quarter of the zoom that fits the largest page box.
		minZoom = GetZoomToFit(Viewport, maxSize) * 0.25f;
	}

	private Vector2 GetViewportCenter(Vector2 position)
	{
		return _pageRects[Page].center - position;
	}

	private int CalculateNewPage(Vector2 viewportPosition)
	{
		// Builds a zero-width probe, PageMarginWidth tall and centered on the point, so a point in
		// a gap between pages still touches a neighbour.
		var rectToFind = new Rect(viewportPosition.x, viewportPosition.y - PageMarginWidth * 0.5f, 0, PageMarginWidth);

		var index = Array.BinarySearch(_pageRects, rectToFind, PosYRectComparer);

		if (index < 0)
			index = ~index;

		// Points below the last page clamp to the last page.
		index = Math.Min(index, PagesCount - 1);

		return index;
	}

	private void CalculatePageRects()
	{
		// For example, a 612x792 pt page at Zoom 1 and 96 dpi becomes 816x1056 UI units, spanning
		// x from -408 to 408. The next page starts at y 1056 plus the margin.
		var scale = Zoom * Screen.dpi / 72f;
		var offsetY = 0f;

		for (int i = 0; i < _pagesExtentsPts.Length; i++)
		{
			var cur = _pagesExtentsPts[i] * scale;
			// Pages are centered on x = 0 and stacked downward from y = 0.
			var position = new Vector2(-cur.x * 0.5f, offsetY);
			_pageRects[i] = new Rect(position, cur);

			offsetY += cur.y + PageMarginWidth;
		}
	}

	private void UpdateInvalidatedArea()
	{
		// A jump wider or taller than the viewport leaves no overlapping pixels to reuse.
		if (Mathf.Abs(_positionDelta.x) > Viewport.width || Mathf.Abs(_positionDelta.y) > Viewport.height)
		{
			// Blit is not feasible due the jump beyond one viewport layout window
			_blitPossible = false;
		}

		_invalidatedArea = RecalcInvalidatedArea();
	}

	private Rect RecalcInvalidatedArea()
	{
		if (_blitPossible)
		{
			// pull latest value
			Rect prevInvalidatedArea;
			// The render task may reset this snapshot's height concurrently, so it is copied under
			// the lock.
			lock (_partialUpdateLock)
			{
				prevInvalidatedArea = _prevInvalidatedArea;
			}

			// extend the invalidated area by delta y
			var newInvalidatedArea = RecalcInvalidatedAreaForVertScroll(prevInvalidatedArea);

			if (CheckIfPagesHasNoUnrenderedAreas(newInvalidatedArea, prevInvalidatedArea))
			{
				// actually it is save to return area for delta y recalculation
				// but checking area and page bounding boxes overlapping significantly reduces calculatin area
				// due the prevInvalidatedArea is sometimes larger than viewport
				return newInvalidatedArea;
			}
		}

		// Falls back to a full redraw when blitting is off or a page would show unrendered parts.
		return Viewport;
	}

	private Rect RecalcInvalidatedAreaForVertScroll(Rect prevInvalidatedArea)
	{
		Rect newInvalidatedArea;

		// A positive delta moves the view up, so the new strip is at the top of the viewport; a
		// negative delta puts it at the bottom.
		if (_positionDelta.y > 0)
		{
			newInvalidatedArea = Viewport;
			// A zero height means the previous render finished, so the strip starts at the
			// viewport edge. For example, with a viewport spanning y 0 to 600, a previous height
			// of 0 and a delta of 30, the strip is 0 to 30. Otherwise it keeps growing from the
			// strip not yet redrawn.
			if (prevInvalidatedArea.height == 0)
			{
				prevInvalidatedArea.yMax = Viewport.yMin;
			}

			newInvalidatedArea.yMax = Math.Min(prevInvalidatedArea.yMax + _positionDelta.y, newInvalidatedArea.yMax);
		}
		else if (_positionDelta.y < 0)
		{
			newInvalidatedArea = Viewport;
			if (prevInvalidatedArea.height == 0)
			{
				prevInvalidatedArea.yMin = Viewport.yMax;
			}

			newInvalidatedArea.yMin = Math.Max(prevInvalidatedArea.yMin + _positionDelta.y, newInvalidatedArea.yMin);
		}
		else
		{
			// With no vertical movement, the pending area is carried over unchanged.
			newInvalidatedArea = prevInvalidatedArea;
		}

		return newInvalidatedArea;
	}

	private bool CheckIfPagesHasNoUnrenderedAreas(Rect newInvalidatedArea, Rect prevInvalidatedArea)
	{
		// take blit texture area into account
		var blitArea = GetBlitArea(newInvalidatedArea);
		var prevBlitArea = GetBlitArea(prevInvalidatedArea);

		// adjust blit and prev positions
		blitArea.position += GetViewportCenter(Position) - Viewport.center;
		prevBlitArea.position += GetViewportCenter(Position - _positionDelta) - Viewport.center;

		// Any page the new blit covers must already have been covered by the previous blit, and at
		// least as wide; otherwise the copied pixels would include parts of that page never drawn.
		for (int i = 0, n = _pageRects.Length; i < n; ++i)
		{
			var pageRect = _pageRects[i];
			if (blitArea.Overlaps(pageRect))
			{
				if (!prevBlitArea.Overlaps(pageRect))
				{
					// blit area appear on a previously empty page
					return false;
				}

				var blitLeft = Math.Min(blitArea.xMin, prevBlitArea.xMin);
				var blitRight = Math.Max(blitArea.xMax, prevBlitArea.xMax);
				var visibleBlitWidth = Math.Min(pageRect.xMax, prevBlitArea.xMax) - Math.Max(pageRect.xMin, prevBlitArea.xMin);
				var totalVisibleBlitWidth = Math.Min(pageRect.xMax, blitRight) - Math.Max(pageRect.xMin, blitLeft);
				if (totalVisibleBlitWidth > visibleBlitWidth)
				{
					// area has grown horizontally on a page
					return false;
				}
			}
		}
		
		return true;
	}

	private Rect GetBlitArea(Rect invalidatedArea)
	{
		Rect blitArea;

		// Returns the part of the viewport outside the invalidated strip, in viewport-local
		// coordinates from 0. A top strip leaves the area below it, and a bottom strip leaves the
		// area above it. A strip touching both edges gives an empty area.
		if (invalidatedArea.yMax < Viewport.yMax)
		{
			blitArea = new Rect(0, invalidatedArea.height, Viewport.width, Viewport.height - invalidatedArea.height);
		}
		else if (invalidatedArea.yMin > Viewport.yMin)
		{
			blitArea = new Rect(0, 0, Viewport.width, Viewport.height - invalidatedArea.height);
		}
		else
		{
			blitArea = Rect.zero;
		}

		return blitArea;
	}
	
	/// <summary>
	/// One page's draw instruction: where the page sits relative to the invalidated area, where
	/// that area lands in the texture, and the render flags.
	/// </summary>
	private struct PageRenderPosition
	{
		public int PageIndex;
		public Rect PagePosition;
		public Rect DestTextureRect;
		public ERenderFlags Flags;
	}

	private List<PageRenderPosition> GetPageRenderPositions()
	{
		// correct invalidated area taking for the completeness of blit union cutting area
		var adjustedInvalidatedArea = _invalidatedArea;
		// Moves the invalidated area into strip coordinates so it can be tested against the page
		// rectangles.
		adjustedInvalidatedArea.position += GetViewportCenter(Position) - Viewport.center;

		var renderPositions = new List<PageRenderPosition>();

		var cleared = false;

		for (var pageIdx = 0; pageIdx < _pageRects.Length; ++pageIdx)
		{
			var pageRect = _pageRects[pageIdx];
			if (adjustedInvalidatedArea.Overlaps(pageRect))
			{
				var offset = pageRect.position - adjustedInvalidatedArea.position;
				
				ERenderFlags renderFlags;
				// Only the first overlapping page carries Clear, so the destination is cleared
				// once, before any page is drawn into it.
				if (cleared)
				{
					renderFlags = ERenderFlags.ForceRedraw | ERenderFlags.Incremental;
				}
				else
				{
					renderFlags = ERenderFlags.ForceRedraw | ERenderFlags.Incremental | ERenderFlags.Clear;
					cleared = true;
				}

				renderPositions.Add(new PageRenderPosition() {
					PageIndex = pageIdx,
					PagePosition = new Rect(offset, pageRect.size),
					DestTextureRect = _invalidatedArea, // use unscale version
					Flags = renderFlags,
				});
			}
		}

		return renderPositions;
	}

	private Action<RenderToken> CreateRenderTask()
	{
		// The local copy lets the task detect later whether a newer render replaced the shared
		// snapshot.
		var prevInvalidatedArea = _invalidatedArea;
		lock (_partialUpdateLock)
		{
			_prevInvalidatedArea = _invalidatedArea;
		}

		Action<RenderToken> task;
		if (IsDragging && _blitPossible)
		{
			// Captured now, so deltas from later drags do not change this task's shift.
			var positionDelta = _positionDeltaScaled;
			task = (rt) =>
			{
				if (!IsValid)
					return;

				Instance.DoBlitImageBuffer(RenderBufferHandle, positionDelta);
				renderDocFrameFinished = rt.ThisFrame;
			};
		}
		else
		{

			// Texture size and native pointer are read here, before the task runs.
			var params0 = new ImageBufferParams()
			{
				rotation = 0,
				textureWidth = Texture.width,
				textureHeight = Texture.height,
				texturePointer = Texture.GetNativeTexturePtr()
			};


			// Page placements are computed now, from the invalidated area as it is at queue time.
			var pageRenderData = GetPageRenderPositions();

			var docDesc = DocumentDesc;
			var uiVpScale = VectorDocumentProcessor.Instance.UiViewportScale;

			task = (rt) =>
			{
				for (int renderPosIdx = 0, renderPosCount = pageRenderData.Count; renderPosIdx < renderPosCount; ++renderPosIdx)
				{
					// Checked before each page, so a cancelled token or a closed view stops the
					// task between pages.
					if (!rt.IsValid || !IsValid)
						return;

					var pageRenderPos = pageRenderData[renderPosIdx];

					VectorDocumentPageDesc pageDesc;
					if (docDesc.GetPage(pageRenderPos.PageIndex, out pageDesc) && pageDesc.IsValid)
					{
						// Render
						var wholeRenderDone = false;

						var pagePosition = pageRenderPos.PagePosition;
						// Scales UI units to buffer pixels; the int casts below then truncate.
						pagePosition.min *= uiVpScale;
						pagePosition.max *= uiVpScale;

						var destTextureRect = pageRenderPos.DestTextureRect;
						destTextureRect.min *= uiVpScale;
						destTextureRect.max *= uiVpScale;

						params0.pageHandle = pageDesc.Handle;
						params0.left = (int)pagePosition.xMin; params0.top = (int)pagePosition.yMin;
						params0.width = (int)pagePosition.width; params0.height = (int)pagePosition.height;
						params0.destX = (int)destTextureRect.xMin; params0.destY = (int)destTextureRect.yMin;
						params0.destWidth = (int)destTextureRect.width; params0.destHeight = (int)destTextureRect.height;
						params0.flags = pageRenderPos.Flags;

						Instance.DoRender(RenderBufferHandle, params0, ref wholeRenderDone);
						renderDocFrameFinished = rt.ThisFrame;

						// Continue rendering the page
						while (!wholeRenderDone)
						{
							if (!rt.IsValid || !IsValid)
								return;
							Instance.DoContinueRender(RenderBufferHandle, ref wholeRenderDone);
						}
					}
				}

				lock (_partialUpdateLock)
				{
					// The height is reset only when no newer render has replaced the snapshot. A
					// zero height makes the next scroll start a fresh strip, and an early return
					// leaves the area pending.
					if (prevInvalidatedArea == _prevInvalidatedArea)
					{
						_prevInvalidatedArea.height = 0f;
					}
				}
			};
		}

		return task;
	}
}
