/*
 * Presenter base whose row height is set once at construction and never changes afterwards.
 */
namespace ui6 {
	public abstract class CustomHeightPresenter<V> : Presenter<V>, IDrawableCustomHeight where V : class, IViewPrefab {
		public float height { get; private set; }


		protected CustomHeightPresenter( V prefab, float height ) : base( prefab ) {
			this.height = height;
		}
	}
}
