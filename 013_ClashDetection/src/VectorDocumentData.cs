/*
 * Wraps a native vector document handle and its opened pages with a reference count. Retain and
 * Release adjust the count under a lock. When the count falls to zero, the document is handed once
 * to VectorDocumentProcessor.DropDocument, and Dispose later closes every cached page and then the
 * native document. GetPage opens pages lazily and caches them in Pages, but only while the
 * document is referenced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VectorDocumentData
{
	public IntPtr Handle;

	private int _refCount = 0;
	private bool _scheduledForDispose = false;
	private readonly object _lock = new object();

	public string Path { get; }
	public int TotalPagesCount { get; }
	public Vector2[] PagesExtents { get; }//Y = height, X = width
	public SortedList<int, VectorDocumentPageDesc> Pages { get; } = new SortedList<int, VectorDocumentPageDesc>();
	public VectorDocumentData(string path, int pagesCount, IntPtr _handle, Vector2[] pagesExtents)
	{
		Path = path;
		TotalPagesCount = pagesCount;
		Handle = _handle;
		PagesExtents = pagesExtents;
	}
	public void Retain()
	{
		lock (_lock)
		{
			_refCount++;
			// A retain after the last release clears the pending-drop mark, so a later release can
			// schedule the drop again.
			_scheduledForDispose = false;
		}
	}
	public void Release(bool immediateClose = false)
	{
		lock (_lock)
		{
			_refCount--;
			// The flag prevents a second drop while one is pending, and the processor call below
			// runs outside the lock.
			if (_scheduledForDispose || _refCount > 0)
				return;
			_scheduledForDispose = true;
		}
		VectorDocumentProcessor.Instance.DropDocument(this, immediateClose);
	}
	public bool IsReferenced
	{
		get
		{
			lock (_lock)
			{
				if (_refCount > 0)
					return true;
			}
			return false;
		}
	}
	public void Dispose()
	{
		ClosePages();
		VectorDocumentProcessor.DoCloseDocument(Handle);
	}
	private void ClosePages()
	{
		foreach(VectorDocumentPageDesc pd in Pages.Values)
			pd.Close();
		Pages.Clear();
	}
	public bool GetPage(int pageIdx, out VectorDocumentPageDesc pd)
	{
		pd = null;
		if (!IsReferenced)
		{
			Debug.LogWarning("Trying get page for unreferenced document");
			return false;
		}
		if (pageIdx < 0 || TotalPagesCount <= pageIdx)
			return false;
		if (!Pages.TryGetValue(pageIdx, out pd))
		{
			pd = OpenPage(Handle, pageIdx);
			// A page whose native open failed is still cached, with a zero handle and zero
			// extents.
			Pages[pageIdx] = pd;
		}
		return true;
	}
	public bool IsPageOpened(int pageIdx)
	{
		return Pages.ContainsKey(pageIdx);
	}
	private static VectorDocumentPageDesc OpenPage(IntPtr docHandle, int pageIdx)
	{
		IntPtr gcHandle = IntPtr.Zero;
		VectorDocumentProcessor.DoOpenPage(docHandle, pageIdx, ref gcHandle);
		Vector2 extents = Vector2.zero;
		if (gcHandle != IntPtr.Zero)
			VectorDocumentProcessor.DoGetPageExtents(gcHandle, out extents);
		return new VectorDocumentPageDesc(gcHandle, pageIdx, extents);
	}

	public readonly struct ScopeGuard : IDisposable
	{
		public VectorDocumentData Data { get; }

		public ScopeGuard(VectorDocumentData data)
		{
			Data = data;
		}
		/// <summary>
		/// Releases with immediateClose set, so a using block over the guard balances one earlier
		/// Retain.
		/// </summary>
		public void Dispose()
		{
			(Data as VectorDocumentData)?.Release(true);
		}
	}
}
