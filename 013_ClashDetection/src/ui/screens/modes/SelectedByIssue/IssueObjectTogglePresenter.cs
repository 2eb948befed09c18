/*
 * Presenter for the toggle column of an object row. Its RefreshView does nothing; instead, the
 * stored selection and the height are pushed to the view when it is subscribed. SetIsSelected
 * records the state and updates the view only when one exists.
 */
using System;
using ui6;
using UnityEngine;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectTogglePresenter : Presenter<IssueObjectToggleElement>, IDrawableCustomHeight
	{
		public float height => GlobalObservers.Is_Tablet.Value ? 32 : 24;
		public bool IsSelected = false;
		
		public event Action OnClick;
		
		public IssueObjectTogglePresenter(IssueObjectToggleElement prefab) : base(prefab) { }

		protected override void RefreshView()
		{
		}

		protected override void SubscribeForView()
		{
			// The initial state and height are set here, since RefreshView is empty, so a newly
			// created view matches IsSelected.
			View.SetIsSelected(IsSelected);
			View.OnClick += OnClick_Handler;
			View.SetHeight(height);
		}

		protected override void UnsubscribeFromView()
		{
			View.OnClick -= OnClick_Handler;
		}

		private void OnClick_Handler()
		{
			OnClick?.Invoke();
		}
		
		public void SetIsSelected(bool value)
		{
			IsSelected = value;
			if(IsViewExist)
				View.SetIsSelected(value);
		}
	}
}
