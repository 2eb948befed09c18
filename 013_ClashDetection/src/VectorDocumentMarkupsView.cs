/*
 * Holds the markups of one native markup page, keyed by part id, and renders them into a texture.
 * Edit methods only change flags under a lock on the markup list and mark the render as invalid.
 * The native create, update, layer and delete calls happen in UpdateMarkups, which runs inside the
 * render task when the view was invalidated. Render buffers are shared between all views of the
 * same texture type; each view acquires its own texture.
 */
using System;
using markup;
using UnityEngine;
using System.Collections.Generic;
using GalnotroNs;

public class VectorDocumentMarkupsView
{
	private bool renderInvalidated = false;

	/// <summary>
	/// Static, so the first view of each texture type acquires the buffer and every later view of
	/// that type reuses it.
	/// </summary>
	private static readonly Dictionary<MarkupsViewDecorator.TextureType, IntPtr> renderBufferHandles = new Dictionary<MarkupsViewDecorator.TextureType, IntPtr>();
	private readonly MarkupsViewDecorator.TextureType textureType;
	private readonly IntPtr _pageHandle;
	private readonly IntPtr _renderBufferHandle;

	public Texture2D Texture { get; private set; }
	public IntPtr PageHandle => _pageHandle;

	private readonly SortedList<int, VectorDocumentMarkup> markups = new SortedList<int, VectorDocumentMarkup>();
	private readonly List<int> markupIdsToDelete = new List<int>();
	private readonly List<VectorDocumentMarkup> markupsToReorder = new List<VectorDocumentMarkup>();

	public VectorDocumentMarkupsView(MarkupsViewDecorator.TextureType textureType)
	{
		this.textureType = textureType;
		_pageHandle = VectorDocumentProcessor.Instance.CreateMarkupPage();

		if (!renderBufferHandles.TryGetValue(textureType, out _renderBufferHandle))
		{
			_renderBufferHandle = VectorDocumentProcessor.Instance.AcquireMarkupsRenderBuffer();
			renderBufferHandles[textureType] = _renderBufferHandle;
		}

		AcquireTexture();
	}

	public void Open()
	{
		this.InvalidateRender();
	}

	public void UpdateMarkups()
	{
		lock (markups)
		{
			// Collects deletions and layer changes while enumerating; the list is only modified
			// after the loop.
			foreach (var item in markups)
			{
				item.Value.Update();
				if (item.Value.IsDeleted)
				{
					markupIdsToDelete.Add(item.Key);
				}
				else if (item.Value.IsLayerChanged)
				{
					markupsToReorder.Add(item.Value);
				}
			}

			// Layer changes are sent in ascending layer order; deleted markups are not reordered.
			markupsToReorder.Sort();

			foreach (var item in markupsToReorder)
			{
				item.UpdateLayer();
			}
			markupsToReorder.Clear();

			// When every markup is deleted, the list is emptied in one call instead of removing
			// ids one by one.
			if (markupIdsToDelete.Count == markups.Count)
			{
				markups.Clear();
			}
			else
			{
				foreach (var id in markupIdsToDelete)
				{
					markups.Remove(id);
				}
			}
			markupIdsToDelete.Clear();
		}
	}

	public void UpdateMarkup(IVectorMarkupDrawablePart part)
	{
		lock (markups)
		{
			VectorDocumentMarkup markup;
			// An unknown id creates a new markup, so this handles both adding and updating.
			if (!markups.TryGetValue(part.Id, out markup))
			{
				markup = new VectorDocumentMarkup(_pageHandle);
				markups.Add(part.Id, markup);
			}

			markup.UpdateOwnData(part);
		}

		InvalidateRender();
	}

	public void ChangeMarkupLayer (IVectorMarkupDrawablePart part, int layer)
	{
		lock (markups)
		{
			VectorDocumentMarkup markup;
			// Unknown ids are ignored, but the render is still invalidated.
			if (markups.TryGetValue(part.Id, out markup))
			{
				markup.Layer = layer;
			}
		}

		InvalidateRender();
	}

	public void RemoveMarkup(IVectorMarkupDrawablePart part)
	{
		lock (markups)
		{
			VectorDocumentMarkup markup;
			if (markups.TryGetValue(part.Id, out markup))
			{
				markup.SetDeleted();
			}
		}

		InvalidateRender();
	}

	public void ClearMarkups()
	{
		lock (markups)
		{
			foreach (var markup in markups)
			{
				markup.Value.SetDeleted();
			}
		}
		InvalidateRender();
	}

	public void InvalidateRender()
	{
		renderInvalidated = true;
	}

	private static void FixRect(Rect rect, out Vector2 offset, out Vector2 size)
	{
		// Scales to buffer pixels, then turns the rect into a square as wide as the rect, aligned
		// to its bottom edge. For example, a 100x150 rect at (0,0) with scale 1 gives offset
		// (0,50) and size (100,100).
		rect.min *= VectorDocumentProcessor.Instance.UiViewportScale;
		rect.max *= VectorDocumentProcessor.Instance.UiViewportScale;

		var offst = rect.size.y - rect.size.x;
		offset = new Vector2(rect.xMin, rect.yMin + offst);
		size = new Vector2(rect.size.x, rect.size.x);
	}

	private Action<VectorDocumentProcessor.RenderToken> CreateRenderTask(Rect rect, bool needUpdateMarkups)
	{
		FixRect(rect, out var offsetMup, out var sizeMup);
		// Texture size and native pointer are read now, before the task runs.
		var endTexWidth = Texture.width;
		var endTexHeight = Texture.height;
		var endTexPointer = Texture.GetNativeTexturePtr();

		return (rt) =>
		{
			// Pending markup edits are applied inside the task, before drawing, only when the view
			// was invalidated.
			if (needUpdateMarkups)
				UpdateMarkups();

			VectorDocumentProcessor.Instance.DoRenderMarkups(_pageHandle, offsetMup, sizeMup, endTexPointer, endTexWidth, endTexHeight, _renderBufferHandle);
		};
	}

	public void Render(Rect rect, bool renderOnContentChangeOnly)
	{
		// Skips rendering when only changes should render and nothing changed, when there is no
		// texture, or when the rect is 1 unit or less in either dimension.
		if (renderOnContentChangeOnly && !renderInvalidated)
		{
			return;
		}

		if (Texture == null)
			return;

		if (rect.size.x <= 1f || rect.size.y <= 1f)
			return;

		var task = CreateRenderTask(rect, renderInvalidated);
		VectorDocumentProcessor.Instance.AsyncRender(task, Texture);
		// Cleared after queuing, so edits made afterwards request another render.
		renderInvalidated = false;
	}

	public void GetTextExtents(markup.IVectorMarkupDrawablePart part, Action<float, float> callback)
	{
		VectorDocumentProcessor.Instance.AsyncGetTextExtents(_pageHandle, part, callback);
	}

	public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
	{
		VectorDocumentProcessor.Instance.AsyncGetTextLineExtents(_pageHandle, text, fontSize, callback);
	}

	public Texture2D AcquireTexture()
	{
		this.Texture = VectorDocumentProcessor.Instance.AcquireMarkupTexture(textureType);
		return this.Texture;
	}
}
