/*
 * Holds the outcome of importing vector documents: for each document its page count, type and page
 * preview descriptions, plus a success flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class VectorDocumentImportResult
{
	public sealed class PagePreviewDesc
	{
		private readonly ulong _tempFileName;
		public PagePreviewDesc(string docPath, int pageIdx, UnityEngine.Vector2 extents, String pageLabel)
		{
			this.extents = extents;
			this.pageLabel = pageLabel;
			_tempFileName = vim.Hash.Long(docPath, 0ul);
			// Cache file names come from a hash of the document path, so a given document maps to
			// the same files each time; for example, hash 123 and page 2 give 123_2M.tmp.
			metaPath = Path.Combine(aux.Singleton<Platform>.Instance.CachePath, String.Format("{0}_{1}M.tmp", _tempFileName, pageIdx));
		}
		public string thumbPath { get; private set; }
		public string previewOCRpath { get; private set; }
		public String pageLabel { get; }
		public string metaPath { get; }
		public UnityEngine.Vector2 extents { get; }

		public void GeneratePaths(int pageIdx, int rotation)
		{
			// Thumbnail names add the rotation: hash 123, page 2 and rotation 90 give 123_2_90.tmp
			// and 123_2_90S.tmp. Both paths stay null until this method runs.
			string pageStr = String.Format("{0}_{1}_{2}", _tempFileName, pageIdx, rotation);
			thumbPath = Path.Combine(aux.Singleton<Platform>.Instance.CachePath, pageStr + ".tmp");
			previewOCRpath = Path.Combine(aux.Singleton<Platform>.Instance.CachePath, pageStr + "S.tmp");
		}
	}

	public sealed class DocumentDesc
	{
		public int pagesCount;
		public VectorDocumentProcessor.DocumentType documentType;
		public readonly List<PagePreviewDesc> previewDescs = new List<PagePreviewDesc>();
	}

	public List<DocumentDesc> docsDesc;
	public bool success;
}
