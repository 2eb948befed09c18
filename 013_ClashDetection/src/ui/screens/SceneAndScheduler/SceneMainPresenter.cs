/*
 * Keeps the state of a scene row's main part and mirrors it onto a SceneMainElement when a view
 * exists. Each setter stores its value first and pushes it to the view only if IsViewExist.
 * RefreshView replays every stored value when a view appears, so state set while no view exists is
 * kept. View events are re-raised through named handlers, which lets UnsubscribeFromView remove
 * them when the view goes.
 */
using SelInspector;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ui.screens.SceneAndScheduler
{
	public class SceneMainPresenter : Presenter<SceneMainElement>
	{
		public CheckboxState checkboxState;
		private string name;
		private bool isSelected;
		private bool isExpanded;
		private int hierarchyLevel;
		private Sprite fileIconSpr;
		private List<ScenePresenter> childs;
		public event Action OnExpandBtnClick;
		public event Action OnClick;
		public event Action OnRightClick;
		public event Action OnCheckboxClick;

		public SceneMainPresenter( SceneMainElement prefab
		                         , string name
		                         , Sprite icon
		                         , List<ScenePresenter> childs
		                         ) : base(prefab)
		{
			this.name = name;
			// The list is stored by reference, so children added to it later count in
			// RefreshView's expand-button check.
			this.childs = childs;
			fileIconSpr = icon;
		}

		public void SetName(string name)
		{
			this.name = name;

			if (IsViewExist)
				View.SetText(name);
		}

		public void SetHierarchyLevel(int lvl)
		{
			hierarchyLevel = lvl;

			if (IsViewExist)
				View.SetHierarchyLevel(lvl);
		}

		public void SetIsSelected(bool value)
		{
			isSelected = value;

			if (IsViewExist)
				View.SetIsSelected(value);
		}

		public void SetSelectionState(CheckboxState state)
		{
			checkboxState = state;

			if (IsViewExist)
				View.SetCheckboxState(state);
		}

		public void SetIsExpanded(bool value)
		{
			isExpanded = value;

			if (IsViewExist)
				View.SetIsExpanded(value);
		}

		protected override void RefreshView()
		{
			View.SetIsSelected(isSelected);
			View.SetCheckboxState(isSelected ? CheckboxState.Everything : CheckboxState.Nothing);
			View.SetIsExpanded(isExpanded);
			View.SetText(name);
			View.SetHierarchyLevel(hierarchyLevel);
			View.SetCheckboxState(checkboxState);
			View.SetIcon(fileIconSpr);
			// A null or empty list compares as false, so the expand button is hidden.
			View.SetHasChilds(childs?.Count > 0);
		}

		protected override void SubscribeForView()
		{
			View.OnClick          += View_OnClick;
			View.OnRightClick     += View_OnRightClick;
			View.OnExpandBtnClick += View_OnExpandBtnClick;
			View.OnCheckboxClick  += View_OnCheckboxClick;
		}

		protected override void UnsubscribeFromView()
		{
			View.OnClick          -= View_OnClick;
			View.OnRightClick     -= View_OnRightClick;
			View.OnExpandBtnClick -= View_OnExpandBtnClick;
			View.OnCheckboxClick  -= View_OnCheckboxClick;
		}

		private void View_OnCheckboxClick()  => OnCheckboxClick?.Invoke();
		private void View_OnExpandBtnClick() => OnExpandBtnClick?.Invoke();
		private void View_OnRightClick()     => OnRightClick?.Invoke();
		private void View_OnClick()          => OnClick?.Invoke();

		public ButtonStateController GetButtonController()
		{
			if (IsViewExist)
				return View.GetButtonController();

			return null;
		}
	}
}
