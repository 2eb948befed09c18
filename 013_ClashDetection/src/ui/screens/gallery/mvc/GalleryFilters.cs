using System;
using UnityEngine;
using aux;

namespace ui.screens.gallery.mvc
{
	/// <summary>
	/// The filters a gallery screen shows beside its search, as one request of the screen's filter.
	/// </summary>
	public abstract class GalleryFilters : MonoBehaviour, FilterRequest<GalleryElementModel>
	{
		public virtual bool AreFiltersPresent => false;

		public abstract bool IsActive { get; }

		public virtual string NoMatchesFoundMessage => UserText.noMatchesMessage;

		public int OrderID { get; set; }

		public event Action OnFilterValueChanged;

		protected void FireOnFilterValueChanged() => OnFilterValueChanged?.Invoke();

		public abstract bool MatchFilter(GalleryElementModel item);

		protected virtual void Awake() { }

		protected virtual void Start() { }
	}
}
