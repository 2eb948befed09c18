/*
 * IGUI counterpart of the set row presenter, holding the same display state for a SetElementIGUI
 * view and raising OnClick, with no toggle. A single icon change asks the view to recompute its
 * layout at once. RefreshView instead sets all icons with layout refresh off and then calls
 * RefreshLayout a single time.
 */
using System;
using ui6;
using vim;

namespace AppSetPicker
{
	public class SetPresenterIGUI : Presenter<SetElementIGUI>, IDrawableCustomHeight, IFilterable, ISelectable, IHasSelectedState
	{
		public AppearSet AppSet;
		public string Name { get; private set; }
		public bool IsSelected { get; private set; }
		public bool IsBroken { get; private set; }
		public bool IsShared { get; private set; }
		public bool IsHome { get; private set; }
		/// <summary>
		/// Starts false until SetIsInteractable is called.
		/// </summary>
		public bool IsInteractable { get; private set; }
		public float height => HelperV5.UIElementHeight;

		public event Action OnClick;

		public SetPresenterIGUI(AppearSet data, SetElementIGUI prefab) : base(prefab)
		{
			this.Name = data.Name;
			// Broken means any link status other than Ok, and shared means shared with everyone.
			this.IsBroken = data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok;
			this.IsShared = data.share == AppearSet.ShareEnum.Everyone;
			this.AppSet = data;
		}

		/// <summary>
		/// Only stores the flag; nothing in the view changes.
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

		public void SetIsHome(bool value)
		{
			this.IsHome = value;
			if (this.IsViewExist)
			{
				this.View.SetIsHome(value, true);
			}
		}

		public void SetIsBroken(bool value)
		{
			this.IsBroken = value;
			if (this.IsViewExist)
			{
				this.View.SetIsBroken(value, true);
			}
		}

		public void SetIsShared(bool value)
		{
			this.IsShared = value;
			if (this.IsViewExist)
			{
				this.View.SetIsShared(value, true);
			}
		}

		/// <summary>
		/// The selection setter, named Select; it stores the state and updates the view if one is
		/// bound.
		/// </summary>
		public void Select(bool value)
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
				this.View.SetIsBroken(this.IsBroken, false);
				this.View.SetIsShared(this.IsShared, false);
				this.View.SetIsHome(this.IsHome, false);
				this.View.SetInteractable(this.IsInteractable);
				this.View.RefreshLayout();
			}
		}

		/// <summary>
		/// Nothing is subscribed without a view, and UnsubscribeFromView must remove the same
		/// handler.
		/// </summary>
		protected override void SubscribeForView()
		{
			if (this.IsViewExist)
			{
				this.View.OnClick += this.OnClickHandler;
			}
		}

		protected override void UnsubscribeFromView()
		{
			if (this.IsViewExist)
			{
				this.View.OnClick -= this.OnClickHandler;
			}
		}

		void OnClickHandler()
		{
			this.OnClick?.Invoke();
		}
	}
}
