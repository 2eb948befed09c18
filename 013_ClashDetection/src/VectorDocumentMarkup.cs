/*
 * Mirrors one native markup on a markup page and batches changes through flags. Callers record new
 * data, a new layer or deletion; Update then creates the native markup on first use, pushes data
 * only when the Data flag is set, or clears the native markup once deleted. UpdateLayer pushes the
 * layer separately. CompareTo orders markups by layer, so sorted lists apply layer changes in
 * ascending layer order.
 */
using markup;
using System;

public sealed class VectorDocumentMarkup : IComparable<VectorDocumentMarkup>
{
	[Flags]
	public enum EChanges
	{
		None = 0,
		Data = 1 << 0,
		Layer = 1 << 1,
		Deleted = 1 << 7,
	}

	private readonly IntPtr pageHandle;
	private VectorDocumentProcessor.MarkupData data;
	private IntPtr handle = IntPtr.Zero;

	private int _layer = 0;

	/// <summary>
	/// Starts with Data set, so the first Update sends the initial render data.
	/// </summary>
	private EChanges flagsChanges = EChanges.Data;

	public VectorDocumentMarkup(IntPtr pageHandle)
	{
		this.pageHandle = pageHandle;
	}

	public int Layer
	{
		get { return _layer; }
		set
		{
			_layer = value;
			flagsChanges |= EChanges.Layer;
		}
	}

	public bool IsLayerChanged => ((flagsChanges & EChanges.Layer) == EChanges.Layer);
	public bool IsDeleted => ((flagsChanges & EChanges.Deleted) == EChanges.Deleted);

	public void SetDeleted()
	{
		flagsChanges |= EChanges.Deleted;
	}

	public void UpdateOwnData(IVectorMarkupDrawablePart part)
	{
		part.UpdateRenderData(ref data);
		flagsChanges |= EChanges.Data;
	}

	public void Update()
	{
		if (IsDeleted)
		{
			if (handle != IntPtr.Zero)
			{
				VectorDocumentProcessor.Instance.DoClearMarkup(pageHandle, handle);
			}
			// Deleted is never cleared, so every later Update returns here.
			return;
		}

		if (handle == IntPtr.Zero)
		{
			VectorDocumentProcessor.Instance.DoCreateMarkup(pageHandle, data.markupType, ref handle);
		}

		if ((flagsChanges & EChanges.Data) == EChanges.Data)
		{
			VectorDocumentProcessor.Instance.DoUpdateMarkup(pageHandle, handle, ref data);
		}

		// Only the Data flag is cleared; a pending layer change waits for UpdateLayer.
		flagsChanges &= (~EChanges.Data);
	}

	public void UpdateLayer()
	{
		VectorDocumentProcessor.Instance.DoChangeLayer(pageHandle, handle, _layer);
		flagsChanges &= (~EChanges.Layer);
	}

	public int CompareTo(VectorDocumentMarkup other)
	{
		return Layer.CompareTo(other.Layer);
	}
}
