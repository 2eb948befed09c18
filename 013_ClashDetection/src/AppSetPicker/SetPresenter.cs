/*
 * Presenter for one appearance set row. It keeps the set and its display state (name, selected,
 * broken, shared, interactable, home) and copies each change to the SetElement view when one is
 * bound. RefreshView replays the whole state onto a newly bound view. View clicks are raised again
 * as OnClick and OnToggleClicked for the select mode to handle.
 */
using System;
using ui6;
using vim;

namespace AppSetPicker
{
	public class SetPresenter : Presenter<SetElement>, IDrawableCustomHeight, IFilterable
	{
		public AppearSet AppSet;
		public string Name { get; private set; }
		public bool IsSelected { get; private set; }
		public bool IsBroken { get; private set; }
		public bool IsShared { get; private set; }
		/// <summary>
		/// Starts false until SetIsInteractable is called; until then the select modes will not
		/// pick this row.
		/// </summary>
		public bool IsInteractable { get; private set; }
		public bool IsHome { get; private set; }

		public float height => HelperV5.UIElementHeight;

		private bool isToggleEnabled;

		public event Action OnClick;
		public event Action OnToggleClicked;

		public SetPresenter(AppearSet data, SetElement prefab, bool isToggleEnabled) : base(prefab)
		{
			// Whether the toggle is shown is fixed for the presenter's lifetime.
			this.isToggleEnabled = isToggleEnabled;
			this.Name = data.Name;
			// A set counts as broken for any link status other than Ok, and as shared only when
			// shared with everyone.
			this.IsBroken = data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
			this.IsShared = data.share == AppearSet.ShareEnum.Everyone;
			this.AppSet = data;
		}

		public void SetIsHome(bool value)
		{
			this.IsHome = value;
			if (this.IsViewExist)
			{
				this.View.SetIsHomeSet(value);
			}
		}

		/// <summary>
		/// Only records the flag and leaves the view alone; the select modes read it to skip this
		/// row.
		/// </summary>
		public void SetIsFiltered(bool value)
		{
			this.isFiltered = value;
		}

		public void SetIsInteractable(bool value)
		{
			this.IsInteractable = value;
			if (this.IsViewExist)
			{
				this.View.SetInteractable(value);
			}
		}

		public void SetName(string name)
		{
			this.Name = name;
			if (this.IsViewExist)
			{
				this.View.SetName(name);
			}
		}

		public void SetIsBroken(bool value)
		{
			this.IsBroken = value;
			if (this.IsViewExist)
			{
				this.View.SetIsBroken(value);
			}
		}

		public void SetIsShared(bool value)
		{
			this.IsShared = value;
			if (this.IsViewExist)
			{
				this.View.SetIsShared(value);
			}
		}

		public void SetIsSelected(bool value)
		{
			this.IsSelected = value;
			if (this.IsViewExist)
			{
				this.View.SetIsSelected(value);
			}
		}

		protected override void RefreshView()
		{
			if (this.IsViewExist)
			{
				this.View.SetName(this.Name);
				this.View.SetIsSelected(this.IsSelected);
				this.View.SetIsBroken(this.IsBroken);
				this.View.SetIsShared(this.IsShared);
				this.View.SetInteractable(this.IsInteractable);
				this.View.SetIsHomeSet(this.IsHome);
				this.View.SetIsToggleEnabled(this.isToggleEnabled);
			}
		}

		protected override void SubscribeForView()
		{
			if (this.IsViewExist)
			{
				this.View.OnClicked += this.OnClickHandler;
				this.View.OnToggleClicked += this.ToggleClickedHandler;
			}
		}

		protected override void UnsubscribeFromView()
		{
			if (this.IsViewExist)
			{
				this.View.OnClicked -= this.OnClickHandler;
				this.View.OnToggleClicked -= this.ToggleClickedHandler;
			}
		}

		void OnClickHandler()
		{
			this.OnClick?.Invoke();
		}

		void ToggleClickedHandler()
		{
			this.OnToggleClicked?.Invoke();
		}
	}
}
