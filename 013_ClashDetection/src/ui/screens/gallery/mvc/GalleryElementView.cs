/*
 * Wraps a multistate button as one gallery tile. Awake hooks the button's click and hover
 * callbacks once and re-raises them as events. Reset clears the state, subscribers, title and
 * preview so the same view can be reused for another model.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// View of one gallery element: a button holding the title and the preview. Reset clears it for
	/// another model.
	/// </summary>
	[RequireComponent(typeof(MultistateButton))]
	public class GalleryElementView : MonoBehaviour
	{
		[SerializeField]
		protected Element titleElement;
		[SerializeField]
		protected iGUIElement previewElement;

		public MultistateButton Holder { get; private set; }

		public event Action OnClicked;
		public event Action<bool> OnHover;

		protected virtual void Awake()
		{
			// The callbacks invoke this view's events rather than any subscriber, so Reset can
			// drop subscribers without touching the button.
			Holder = GetComponent<MultistateButton>();
			Holder.clickCallback += () => OnClicked?.Invoke();
			Holder.mouseOverCallback += e => OnHover?.Invoke(true);
			Holder.mouseOutCallback += e => OnHover?.Invoke(false);
		}

		public virtual void Reset()
		{
			Holder.CurrentState = 0;
			OnClicked = null;
			OnHover = null;
			Refresh(string.Empty);
			Refresh((Texture)null);
		}

		public void Refresh(string title) => titleElement.Title = title;

		public virtual void Refresh(Texture preview)
		{
			// A texture that is not a Texture2D leaves the background empty, the same as null.
			previewElement.style.normal.background = preview as Texture2D;
		}
	}
}
