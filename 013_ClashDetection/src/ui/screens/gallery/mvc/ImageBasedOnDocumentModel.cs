/*
 * A gallery image model backed by a project document: the descriptor supplies the id, title and
 * date, and deleting the model removes the document.
 */
using ralveto;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Image element whose data is a project document; deleting it removes the document.
	/// </summary>
	public abstract class ImageBasedOnDocumentModel : ImageElementModel
	{
		IGalleryData _descriptor;

		protected ImageBasedOnDocumentModel(DocumentGalleryWrapper data, GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(_controller, _viewPrefab)
		{
			Descriptor = data;
		}

		public virtual IGalleryData Descriptor
		{
			get => _descriptor;
			set
			{
				_descriptor = value;
				Id = value?.Id;
				Title = value?.Title;
				// A null descriptor gives the default date. Any new descriptor unloads the loaded
				// content so it is fetched again for the new data.
				ModificationDate = value?.ModificationDate ?? default;
				UnloadContent();
			}
		}

		public Project.IDocument Document => (Descriptor as DocumentGalleryWrapper)?.Document;

		/// <summary>
		/// False when the descriptor is not a document wrapper; otherwise the result of the
		/// document's Remove.
		/// </summary>
		public override bool Delete() => Document != null && Document.Remove();
	}
}
