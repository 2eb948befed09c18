using UnityEngine;

namespace ui6
{
	/// <summary>
	/// Something a list lays out: it keeps its position whether or not it has a view, and creates
	/// or releases its view as it scrolls in or out. A filtered item takes no room in a list
	/// (ReusableItemController6 skips it).
	/// </summary>
	public interface IDrawable : IFilterable
	{
		bool IsViewExist { get; }
		void Create(Transform parent);
		void Release();
		void SetPosition(float x, float y);
	}

	public interface IHasHeight
	{
		float height { get; }
	}

	public interface IDrawableCustomHeight : IDrawable, IHasHeight
	{
	}

	public interface IDrawableElementsHolder
	{
		int Count { get; }
		IDrawable Get(int i);
	}

	public interface IElementsHolderCustom
	{
		int Count { get; }
		IDrawableCustomHeight Get(int i);
	}

	/// <summary>
	/// Holds the state of one item and draws it into a view taken from the pool of its prefab. The
	/// view exists only between Create and Release; the state and the position outlive it, so a
	/// view created again shows the same item at the same place.
	/// </summary>
	public abstract class Presenter<V> : IDrawable where V : class, IViewPrefab
	{
		private readonly V prefab;
		private float x;
		private float y;

		public V View { get; protected set; }

		public bool IsViewExist => View != null;

		/// <summary>
		/// Set by the list's filter (IFilterable); a filtered item is left out of the layout.
		/// </summary>
		public bool isFiltered { get; set; }

		protected Presenter(V prefab)
		{
			this.prefab = prefab;
		}

		/// <summary>
		/// Takes a view from the prefab's pool under the parent, places it, subscribes to it and
		/// draws the state. Does nothing while a view exists.
		/// </summary>
		public void Create(Transform parent)
		{
			if (IsViewExist)
			{
				return;
			}
			View = prefab.GAME_OBJ.Spawn(parent).GetComponent(typeof(V)) as V;
			View.SetPosition(x, y);
			SubscribeForView();
			RefreshView();
		}

		/// <summary>
		/// Unsubscribes from the view and gives it back to its pool. Does nothing without a view.
		/// </summary>
		public void Release()
		{
			if (!IsViewExist)
			{
				return;
			}
			UnsubscribeFromView();
			View.BeforeRelease();
			View.CallRecycle();
			View = null;
		}

		public void SetPosition(float x, float y)
		{
			this.x = x;
			this.y = y;
			if (IsViewExist)
			{
				View.SetPosition(x, y);
			}
		}

		protected virtual void SubscribeForView()
		{
		}

		protected virtual void UnsubscribeFromView()
		{
		}

		/// <summary>
		/// Draws the state into the view; called once a view is created and whenever the state
		/// changes (subclasses check IsViewExist).
		/// </summary>
		protected virtual void RefreshView()
		{
		}
	}
}
