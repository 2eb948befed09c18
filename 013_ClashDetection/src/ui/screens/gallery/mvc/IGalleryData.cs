using System;
using ralveto;

namespace ui.screens.gallery.mvc
{
	/// What a gallery element shows of its data.
	public interface IGalleryData
	{
		string Id { get; }
		string Title { get; }
		DateTime ModificationDate { get; }
	}

	/// <summary>
	/// A project document as gallery data: its UUID, the last part of its path and its creation date.
	/// </summary>
	public sealed class DocumentGalleryWrapper : IGalleryData
	{
		public DocumentGalleryWrapper(Project.IDocument document)
		{
			Document = document;
		}

		public Project.IDocument Document { get; private set; }

		public string Id => Document.UUID;

		public string Title => Document.path != null && Document.path.Count > 0 ? Document.path[Document.path.Count - 1] : string.Empty;

		public DateTime ModificationDate => Document.created;
	}
}
