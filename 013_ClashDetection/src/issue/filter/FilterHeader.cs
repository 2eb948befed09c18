/*
 * Holds the state of a filter's header row, made up of a caption, a selected-item count and a
 * toggled flag, and pushes that state into a view spawned from a prefab. SetViewPrefab must be
 * called before Create, because Create spawns from that prefab. Each setter redraws only when the
 * value really changes, and it redraws nothing while no view exists. Clicks on the view's select
 * and clear buttons are raised again as this object's own events, until Release unhooks and
 * recycles the view.
 */
using System;
using UnityEngine;


namespace issue.filter
{
	public class FilterHeader : IFilterHeader
	{
		#region Properties

		public FilterHeaderView View { get; private set; }
		#endregion

		#region Variables

		private FilterHeaderView viewPrefab;

		public bool IsToggled { get; private set; }

		public event Action OnSelectClicked;
		public event Action OnClearClicked;

		public bool IsViewExist => this.View != null;

		/// <summary>
		/// FilteringComponent sets this flag when the filter is unavailable or its caption does not
		/// match the search text.
		/// </summary>
		public bool isFiltered { get; set; }

		/// <summary>
		/// Fixed row height used when the header is laid out.
		/// </summary>
		public float height => 49f;
		#endregion

		#region Control Variables
		private string caption;
		private int selectedCount;
		#endregion

		public string Caption => this.caption;
		public void SetViewPrefab(FilterHeaderView prefab)
		{
			this.viewPrefab = prefab;
		}

		private void RefreshView()
		{
			// The state is kept even with no view, so Create can draw it later.
			if (this.View!=null)
			{
				this.View.Refresh(this.caption, this.selectedCount, this.IsToggled);
			}
		}
		private void HandleSelectClicked()
		{
			this.OnSelectClicked?.Invoke();
		}

		private void HandleClearClicked()
		{
			this.OnClearClicked?.Invoke();
		}

		public void SetCaption(string caption)
		{
			if (this.caption != caption)
			{
				this.caption = caption;
				this.RefreshView();
			}
		}

		public void Toggle(bool on)
		{
			if (on != this.IsToggled)
			{
				this.IsToggled = on;
				this.RefreshView();
			}
		}

		public void SetSelectedCount(int count)
		{
			if (this.selectedCount != count)
			{
				this.selectedCount = count;
				this.RefreshView();
			}
		}

		/// <summary>
		/// Requires viewPrefab to be set; the cached caption, count and toggle are drawn at once
		/// after spawning.
		/// </summary>
		public void Create(Transform parent)
		{
			this.View = this.viewPrefab.Spawn(parent);
			this.View.OnSelectClick += this.HandleSelectClicked;
			this.View.OnClearClick += this.HandleClearClicked;

			this.RefreshView();
		}

		public void SetPosition(float x, float y)
		{
			this.View.SetY(y);
		}


		public void Release()
		{
			if (this.View!=null)
			{
				// The handlers are unhooked before recycling, so a reused view cannot call back
				// into this header.
				this.View.OnSelectClick -= this.HandleSelectClicked;
				this.View.OnClearClick -= this.HandleClearClicked;

				this.View.Recycle(true);
				this.View = null;
			}
		}
	}
}
