/*
 * Base for selectable list-item presenters. It takes the row height from the view prefab and
 * builds its caption from the abstract GetCaption, both on construction and on each RefreshLocale.
 * It also relays the view's hover start and end as its own events.
 */
using System;
using ui.groups_list;


namespace ui6 {
	public abstract class ListItemPresenter6<VIEW, DATA> : SelectableToggleablePresenter<VIEW, DATA>, IListItemPresenter6<DATA> 
		where VIEW : class, IViewPrefab, IHasHeight, IHoverable, IClickable  {					


		//-------------------------------------------
		//  INIT
		//-------------------------------------------
						

		public ListItemPresenter6( VIEW prefab, DATA data, string orderInGroup ) : base( data, prefab, prefab.height ) {
			this.orderInGroup = orderInGroup;
			RefreshLocale();

			// groupId starts empty, while orderInGroup keeps the value passed in.
			groupId           = string.Empty;	
		}		



		/// <summary>
		/// Call this after a language change; it recomputes Caption and then redraws the view.
		/// </summary>
		public void RefreshLocale() {
			Caption = GetCaption();
			RefreshView();
		}



		protected override void SubscribeForView() {
			// Base subscriptions come first; UnsubscribeFromView mirrors this by removing the same
			// hover handlers.
			base.SubscribeForView();

			View.OnBeginHover += View_OnBeginHover;
			View.OnEndHover   += View_OnEndHover;
		}


		protected override void UnsubscribeFromView() {
			base.UnsubscribeFromView();

			View.OnBeginHover -= View_OnBeginHover;
			View.OnEndHover   -= View_OnEndHover;
		}


		//-------------------------------------------
		//
		//-------------------------------------------

		public event Action OnBeginHover;
		public event Action OnEndHover;
						

		public string groupId		{ get; set; }
		public string orderInGroup	{ get; set; }
		public string Caption 		{ get; private set; }




		//-------------------------------------------
		//  Abstract methods
		//-------------------------------------------

		protected abstract string GetCaption();


		void View_OnBeginHover() { OnBeginHover?.Invoke(); }
		void View_OnEndHover()   { OnEndHover  ?.Invoke(); }
	}
}
