using ui.common;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// View of an image element: the gallery view with a selection mark shown in selection mode.
	/// </summary>
	public class ImageElementView : GalleryElementView
	{
		[SerializeField]
		ToggleButton selectionMark;

		public override void Reset()
		{
			base.Reset();
			Refresh(GalleryElementModel.VisualStateEnum.None);
		}

		public void Refresh(GalleryElementModel.VisualStateEnum state)
		{
			selectionMark.setEnabled(state.Has(GalleryElementModel.VisualStateEnum.InSelecionMode));
			selectionMark.CurrentState = state.Has(GalleryElementModel.VisualStateEnum.Selected) ? 1 : 0;
		}
	}
}
