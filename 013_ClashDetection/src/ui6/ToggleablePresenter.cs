/*
 * Presenter base that carries a data item, a fixed row height and a toggled flag. Toggle stores
 * the flag and redraws the view, and clicks from the subscribed view are raised again as this
 * presenter's own OnClick.
 */
using System;


namespace ui6 {
	public abstract class ToggleablePresenter<VIEW,DATA> : Presenter<VIEW>, ITogglable, IHasToggleState, IDrawableCustomHeight, IFilterable where VIEW : class, IClickable , IViewPrefab{
		public DATA          data     { get; protected set; }
		public bool          IsToggled{ get; private set; }
        public float height { get; private set; }



		//-------------------------------------------
		//  INIT
		//-------------------------------------------

		public ToggleablePresenter( DATA data, VIEW prefab, float height ) : base( prefab ) {
			this.data   = data;
			this.height = height;
		}



		//-------------------------------------------
		//  View / events handlers
		//-------------------------------------------

		public event Action   OnClick;

		public void Toggle( bool state ) {
			IsToggled = state;
			RefreshView();
		}


		protected override void SubscribeForView () {
			// Only the click is hooked here; UnsubscribeFromView removes the same handler.
			View.OnClick += View_OnClick;
		}

		protected override void UnsubscribeFromView () {
			View.OnClick -= View_OnClick;
		}

		void View_OnClick() {
			if( OnClick != null ) {
				OnClick();
			}
		}
	}
}
