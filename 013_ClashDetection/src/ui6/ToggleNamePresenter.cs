/*
 * A presenter that binds a named data item to an IViewToggleNameable view. It pushes the item's
 * name and highlighted flag into the view whenever a view exists and either value changes, and it
 * forwards the view's click and double click as its own events. The name also serves as the filter
 * string.
 */
using System;

namespace ui6 {
	public class ToggleNamePresenter<D> : Presenter<IViewToggleNameable>, IClickable, IStringFilterable, IFilterable, ITogglable, IHasToggleState, IDoubleClickable where D : IGotName {
		public string name { get { return data == null ? string.Empty : data.nameStr; } }
		public string filterString { get { return name; } }
		public D data;
		public bool highlighted;
		//## ctor
		public ToggleNamePresenter(IViewToggleNameable prefab, D data, bool selected) : base(prefab) {
			this.data = data;
			highlighted = selected;
			RefreshView();
		}
		//## ITogglable
		public void Toggle(bool on) {
			highlighted = on;
			RefreshView();
		}
		public bool IsToggled { get { return highlighted; } }

		// IClickable
		public event Action OnClick;
		public event Action OnDoubleClick;
		// Presenter
		protected override void RefreshView() {
			if (IsViewExist) {
				// Reads through the name property, so null data shows an empty name.
				View.SetName(name);
				View.Toggle(highlighted);
			}
		}
		/// <summary>
		/// UnsubscribeFromView removes exactly these handlers, so a view detached from this
		/// presenter stops forwarding clicks.
		/// </summary>
		protected override void SubscribeForView() {
			View.OnClick += View_OnClick;
			View.OnDoubleClick += View_OnDoubleClick;
		}

		protected override void UnsubscribeFromView() {
			View.OnClick -= View_OnClick;
			View.OnDoubleClick -= View_OnDoubleClick;
		}

		void View_OnClick() {
			if (OnClick != null) OnClick();
		}

		void View_OnDoubleClick() {
			if (OnDoubleClick != null) OnDoubleClick();
		}
	}
}
