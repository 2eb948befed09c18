using System;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// Model of one gallery element: its id, title, date, visual state and preview. The view is
	/// spawned from the prefab when the controller lays the element out, and dropped when the
	/// element is hidden. Every change is passed to OnDataWasChangedHandler and to the controller.
	/// </summary>
	public abstract class GalleryElementModel
	{
		[Flags]
		public enum VisualStateEnum
		{
			None = 0,
			Highlighted = 1,
			Selected = 2,
			InSelecionMode = 4
		}

		readonly GalleryElementView viewPrefab;
		string _id, _title;
		DateTime _modificationDate;
		VisualStateEnum _visualState;
		bool previewRequested;

		protected GalleryElementModel(GalleryScrollView _controller, GalleryElementView _viewPrefab)
		{
			Controller = _controller;
			viewPrefab = _viewPrefab;
		}

		public GalleryScrollView Controller { get; private set; }

		public GalleryElementView View { get; private set; }

		public Texture PreviewTexture { get; private set; }

		public event Action<GalleryElementModel, ChangesEnum5> OnDataWasChanged;

		public string Id
		{
			get => _id;
			protected set
			{
				if (_id == value)
					return;
				_id = value;
				FierOnDataChanged(ChangesEnum5.Id);
			}
		}

		public string Title
		{
			get => _title;
			protected set
			{
				if (_title == value)
					return;
				_title = value;
				FierOnDataChanged(ChangesEnum5.Title);
			}
		}

		public DateTime ModificationDate
		{
			get => _modificationDate;
			protected set
			{
				if (_modificationDate == value)
					return;
				_modificationDate = value;
				FierOnDataChanged(ChangesEnum5.ModificationDate);
			}
		}

		public VisualStateEnum VisualState
		{
			get => _visualState;
			set
			{
				if (_visualState == value)
					return;
				_visualState = value;
				FierOnDataChanged(ChangesEnum5.VisualState);
			}
		}

		protected void FierOnDataChanged(ChangesEnum5 changes)
		{
			OnDataWasChangedHandler(changes);
			OnDataWasChanged?.Invoke(this, changes);
		}

		public virtual void OnDataWasChangedHandler(ChangesEnum5 changes) { }

		public virtual bool IsSelectable => true;

		public virtual void Select() => Controller.SelectItem(this);

		public virtual void Unselect() => Controller.UnSelectItem(this);

		public virtual void Highlight() => VisualState |= VisualStateEnum.Highlighted;

		public virtual void Unhighlight() => VisualState &= ~VisualStateEnum.Highlighted;

		/// Opens the element.
		public abstract void Action();

		/// Removes what the element shows from its storage; true when it was removed.
		public virtual bool Delete() => false;

		/// A click selects or unselects the element in selection mode, and opens it otherwise.
		void Clicked()
		{
			if (!VisualState.Has(VisualStateEnum.InSelecionMode))
			{
				Action();
				return;
			}
			if (!IsSelectable)
				return;
			if (VisualState.Has(VisualStateEnum.Selected))
				Unselect();
			else
				Select();
		}

		protected virtual GalleryElementView Spawn()
		{
			var view = UnityEngine.Object.Instantiate(viewPrefab, Controller.Content.transform);
			view.OnClicked += Clicked;
			view.OnHover += hover =>
			{
				if (hover)
					Highlight();
				else
					Unhighlight();
			};
			return view;
		}

		protected virtual void RequestPreview(Action<Texture> answer)
		{
			answer(null);
		}

		/// Drops the preview, so that it is asked for again when the element is painted.
		public void UnloadContent()
		{
			PreviewTexture = null;
			previewRequested = false;
			if (View != null)
				View.Refresh((Texture)null);
		}

		/// Puts the element's view at (x, y) of the gallery's content, spawning it when needed.
		public virtual void Repaint(float x, float y)
		{
			if (View == null)
			{
				View = Spawn();
				View.Refresh(Title);
				View.Refresh(PreviewTexture);
			}
			View.Holder.setPosition(new Vector2(x, y));
			View.Holder.setEnabled(true);
			if (PreviewTexture != null || previewRequested)
				return;
			previewRequested = true;
			RequestPreview(texture =>
			{
				PreviewTexture = texture;
				if (View != null)
					View.Refresh(texture);
			});
		}

		/// Drops the element's view.
		public void Hide()
		{
			if (View == null)
				return;
			View.Reset();
			UnityEngine.Object.Destroy(View.gameObject);
			View = null;
		}
	}
}
