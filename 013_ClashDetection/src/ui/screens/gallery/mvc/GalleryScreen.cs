using UnityEngine;
using aux;
using ui.common;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Screen holding a gallery: its controller, the builder that fills it, the search by title and
	/// the filters (filterRequestManager) and the close button. The gallery is built when the
	/// screen is shown with no element in it.
	/// </summary>
	public abstract class GalleryScreen : ui.common.Screen
	{
		[SerializeField]
		private GalleryScrollView controller;
		[SerializeField]
		private GalleryElemetsBuilder builder;
		[SerializeField]
		private SimpleFilterViewImpl searchView;
		[SerializeField]
		protected Element closeButton;

		protected readonly FilterImpl<GalleryElementModel> filterRequestManager = new FilterImpl<GalleryElementModel>();

		/// <summary>
		/// Matches the search text (with wildcards) in the element's title.
		/// </summary>
		sealed class TitleSearchRequest : SearchRequest<GalleryElementModel>
		{
			public TitleSearchRequest(SimpleFilterViewImpl view) : base(view) { }

			public override bool MatchFilter(GalleryElementModel item) => !IsActive || (item.Title != null && wildcardRegex.IsMatch(item.Title));
		}

		public GalleryScrollView Controller => controller;

		protected override void Awake()
		{
			base.Awake();
			controller.Filter = filterRequestManager;
			controller.Builder = builder;
			builder.Controller = controller;
			AnimationFinished += OnAnimationFinished;
			OriginalStateChanged += minimized =>
			{
				controller.IsVisible = !minimized;
				if (minimized)
					return;
				// Elements added while hidden are laid out now.
				if (controller.Count == 0)
					controller.Rebuild();
				else
					controller.Refresh();
			};
		}

		protected override void Start()
		{
			base.Start();
			if (searchView != null)
				filterRequestManager.ConnectRequest(new TitleSearchRequest(searchView));
			closeButton.clickCallback += Quit;
			builder.Connect();
			controller.IsVisible = !Minimized;
			if (controller.IsVisible)
				controller.Rebuild();
		}

		protected virtual void OnDestroy()
		{
			builder.Disconnect();
		}

		protected virtual void OnAnimationFinished(bool minimized) { }

		/// Makes the toolbar (search and close) passive, as while elements are selected.
		protected virtual bool ToolbarPassivity
		{
			get => toolbarPassivity;
			set
			{
				toolbarPassivity = value;
				closeButton.Passive = value;
				if (searchView != null && searchView.TextField != null)
					searchView.TextField.Passive = value;
			}
		}

		bool toolbarPassivity;

		protected void ClearSearch()
		{
			if (searchView != null)
				searchView.Clear();
		}

		/// The close button's action.
		protected abstract void Quit();
	}
}
