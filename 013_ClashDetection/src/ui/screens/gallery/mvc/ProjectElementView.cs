/*
 * Renders one project tile. It turns status and gear clicks into events that Reset clears, maps
 * VisualStateAdapter flags to holder, status and gear states, and tints the preview area when
 * there is no image.
 */
using aux;
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.screens.gallery.mvc
{
	public sealed class ProjectElementView : GalleryElementView
	{
		[SerializeField]
		MultistateButton statusElement;
		[SerializeField]
		Color defaultPreviewColor = Color.white;
		[SerializeField]
		Element tooltipElement;
		[Space][SerializeField]
		Area gearElement;

		protected override void Awake()
		{
			base.Awake();
			statusElement.clickCallback += () => OnStatusClicked?.Invoke();
			gearElement.clickCallback += () => OnGearClicked?.Invoke();
		}

		public override void Reset()
		{
			base.Reset();
			statusElement.CurrentState = 0;
			OnStatusClicked = null;
			OnGearClicked = null;
		}

		public event System.Action OnStatusClicked, OnGearClicked;

		/// <summary>
		/// A loaded project forces holder state 2; the status button is blocked unless an update is
		/// available, and the gear is enabled only for V5 projects.
		/// </summary>
		public void Refresh(GalleryElementModel.VisualStateEnum state, VisualStateAdapter adapter)
		{
			if (adapter.IsProjectLoaded)
				Holder.CurrentState = 2;
			statusElement.Blocked = !adapter.IsUpdateAvailable;
			statusElement.CurrentState = StatusStyleState(state, adapter);
			var visible = ProjectHelper.IsV5Project(adapter.item);
			gearElement.enabled = visible;
		}

		public void RefreshTooltip(string tooltip) => tooltipElement.Tooltip = tooltip;

		/// Paints the part status information and status itself.
		public void RefreshStatus(string value) => statusElement.Title = value;

		public override void Refresh(Texture preview)
		{
			base.Refresh(preview);
			// With no preview texture the area takes defaultPreviewColor instead of white.
			previewElement.backgroundColor = preview != null ? Color.white : defaultPreviewColor;
		}

		static int StatusStyleState(GalleryElementModel.VisualStateEnum state, VisualStateAdapter adapter)
		{
			// Priority is update, then opened, then hover; e.g. a loaded, highlighted tile with no
			// update gets stateOpened, 2.
			const int stateNone = 0, stateUpdate = 3, stateOpened = 2, stateHover = 1;
			if (adapter.IsUpdateAvailable)
				return stateUpdate;
			if (adapter.IsProjectLoaded)
				return stateOpened;
			if (state.Has(GalleryElementModel.VisualStateEnum.Highlighted))
				return stateHover;
			return stateNone;
		}
	}
}
