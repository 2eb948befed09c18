using System.Collections.Generic;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Gallery element that can be exported to a file and deleted as part of a group.
	/// </summary>
	public abstract class ImageElementModel : GalleryElementModel
	{
		protected ImageElementModel(GalleryScrollView _controller, GalleryElementView _viewPrefab) : base(_controller, _viewPrefab) { }

		/// Progress of the running export, 0 to 1.
		public float ExportingProgress { get; protected set; }

		/// Asks the user for a file and exports the element to it.
		public abstract void Export();

		/// Exports the element to the file; yields its progress from 0 to 1.
		public abstract IEnumerable<float> Export(string fullPath);

		public override void Repaint(float x, float y)
		{
			base.Repaint(x, y);
			(View as ImageElementView)?.Refresh(VisualState);
		}

		public override void OnDataWasChangedHandler(ChangesEnum5 changes)
		{
			base.OnDataWasChangedHandler(changes);
			if (changes.Has(ChangesEnum5.VisualState))
				(View as ImageElementView)?.Refresh(VisualState);
		}
	}
}
