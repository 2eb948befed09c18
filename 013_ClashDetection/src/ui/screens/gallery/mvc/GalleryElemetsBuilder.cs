using System;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Fills a gallery from its source: Build asks the source (BuildInternal), which adds the
	/// elements through the controller, now or as its worker answers. Connect follows the source's
	/// changes.
	/// </summary>
	public abstract class GalleryElemetsBuilder : MonoBehaviour
	{
		[SerializeField]
		protected GalleryElementView elementViewPrefab;

		public GalleryScrollView Controller { get; set; }

		/// Raised with true when a build starts and with false when it ends.
		public event Action<bool> BuildActivated;

		public bool IsBuilding { get; private set; }

		/// The request a build waits for, if it has one.
		protected vim.WorkersQueue.Worker BuildWorker { get; set; }

		public virtual string NoElementsMessage => string.Empty;

		public virtual void Connect() { }

		public virtual void Disconnect() { }

		protected abstract void BuildInternal();

		public virtual void Build()
		{
			BuildStarted();
			BuildWorker = null;
			BuildInternal();
			var worker = BuildWorker;
			if (worker == null || worker.state == vim.WorkersQueue.Worker.State.Ready || worker.state == vim.WorkersQueue.Worker.State.Canceled)
			{
				BuildStoped();
				return;
			}
			worker.OnEnded += w => UnityDispatcher.BeginInvoke(BuildStoped);
		}

		protected void BuildStarted()
		{
			IsBuilding = true;
			BuildActivated?.Invoke(true);
		}

		protected void BuildStoped()
		{
			IsBuilding = false;
			BuildActivated?.Invoke(false);
			if (Controller != null && Controller.IsVisible)
				Controller.Refresh();
		}
	}
}
