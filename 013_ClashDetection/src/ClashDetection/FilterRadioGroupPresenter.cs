/*
 * Generic radio-group model whose options exist with or without a spawned view. RefreshOptions
 * builds one ItemPresenter per option. CreateView spawns the group into a holder and then item
 * views for all current options, and ReleaseView recycles them. The selected option is kept in a
 * ToggleHolder that Value reads. A click only raises OnOptionClicked; the selection changes only
 * when RefreshCurrentOption is called, so the owner decides whether a click takes effect.
 * Subclasses supply the caption texts and option equality.
 */
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection
{
	public abstract class FilterRadioGroupPresenter<T> : IFilterRadioGroupPresenter, IHasHeight
	{
		public event Action<T> OnOptionClicked;

		/// <summary>
		/// Returns default(T) when nothing is current, for example right after RefreshOptions
		/// cleared the selection; for an enum T that is its zero value.
		/// </summary>
		public T Value
		{
			get
			{
				var presenter = current.current;
				return presenter != null ? presenter.Data : default (T);
			}
		}
		public float height => groupPrefab.height;

		protected abstract bool IsSameOption(T option, T other);
		protected abstract string GetTitleCaption();
		protected abstract string GetOptionCaption(T option);

		readonly FilterRadioGroupView groupPrefab;
		readonly FilterRadioGroupItem itemPrefab;
		FilterRadioGroupView view;
		readonly List<ItemPresenter> allPresenters = new List<ItemPresenter>();

		readonly ToggleHolder<ItemPresenter> current = new ToggleHolder<ItemPresenter>();

		public FilterRadioGroupPresenter(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
		{
			this.groupPrefab = groupPrefab;
			this.itemPrefab = itemPrefab;
		}

		public void CreateView(IFilterRadioGroupHolder dropdown)
		{
			view = dropdown.SpawnRadioGroupView(groupPrefab);

			var caption = GetTitleCaption();
			view.SetTitle(caption);

			foreach (var presenter in allPresenters)
			{
				presenter.CreateView(itemPrefab, view);
			}
		}

		public void ReleaseView()
		{
			if (view != null)
			{
				foreach (var presenter in allPresenters)
				{
					presenter.ReleaseView();
				}

				// Item views are released first so their click listeners are removed before the
				// group view is recycled.
				view.Recycle(true);
				view = null;
			}
		}

		public void RefreshOptions(List<T> options)
		{
			foreach (var presenter in allPresenters)
			{
				presenter.ReleaseView();
			}
			allPresenters.Clear();

			// The old presenters were discarded, so the current option is cleared; callers must
			// call RefreshCurrentOption again to show a selection.
			current.Set(null);

			foreach (var option in options)
			{
				var caption = GetOptionCaption(option);
				var presenter = new ItemPresenter(option, caption);
				// The lambda captures this iteration's presenter, so each row's click reports its
				// own option.
				presenter.OnClick += () => Presenter_OnClick(presenter);
				allPresenters.Add(presenter);

				// Item views are spawned now only if the group view already exists; otherwise
				// CreateView spawns them later.
				if (view != null)
				{
					presenter.CreateView(itemPrefab, view);
				}
			}
		}

		public void RefreshCurrentOption(T optionToSelect)
		{
			var presenter = allPresenters.Find(x => IsSameOption(x.Data, optionToSelect));
			if (presenter != null)
			{
				current.Set(presenter);
			}
			else
			{
				// An option that is not in the list leaves the previous current option unchanged
				// and only logs an error.
				LogFailedToSetCurrent(optionToSelect);
			}
		}

		public void RefreshLocale()
		{
			var caption = GetTitleCaption();
			view?.SetTitle(caption);

			foreach (var presenter in allPresenters)
			{
				var opt = presenter.Data;
				var newCaption = GetOptionCaption(opt);
				presenter.SetCaption(newCaption);
			}
		}

		void Presenter_OnClick(ItemPresenter presenter)
		{
			OnOptionClicked?.Invoke(presenter.Data);
		}

		void LogFailedToSetCurrent(T option)
		{
			var optionCaption = GetOptionCaption(option);
			Debug.LogErrorFormat("Could not set current option - specified option {0} ({1}) is not present in radio group", optionCaption, option);
		}

		class ItemPresenter : ITogglable
		{
			public event Action OnClick;

			public T Data { get; }
			public bool IsToggled { get; private set; }

			string caption;
			FilterRadioGroupItem view;

			public ItemPresenter(T data, string caption)
			{
				Data = data;
				this.caption = caption;
			}

			/// <summary>
			/// State and caption come from the stored fields, so a Toggle or SetCaption made before
			/// the view existed still shows.
			/// </summary>
			public void CreateView(FilterRadioGroupItem prefab, FilterRadioGroupView groupView)
			{
				view = groupView.SpawnItemView(prefab);
				view.OnClick.AddListener(DispatchClick);

				view.SetState(IsToggled);
				view.SetCaption(caption);
			}

			public void ReleaseView()
			{
				if (view != null)
				{
					view.OnClick.RemoveListener(DispatchClick);
					view.Recycle(true);
					view = null;
				}
			}

			public void Toggle(bool state)
			{
				IsToggled = state;
				view?.SetState(IsToggled);
			}

			public void SetCaption(string caption)
			{
				this.caption = caption;
				view?.SetCaption(caption);
			}

			void DispatchClick()
			{
				OnClick?.Invoke();
			}
		}
	}
}
