/*
 * Joins an object's name presenter and its toggle presenter into one row of a drawable list, each
 * drawn under its own parent transform. Create, Release and SetPosition go to both parts in the
 * same order, and SetIsSelected keeps this row's flag and both parts' flags equal. Height, broken
 * state, display name and view existence come from the name presenter. OnCreate fires once both
 * views exist.
 */
using System;
using System.Collections.Generic;
using ui.screens.SceneAndScheduler;
using ui6;
using UnityEngine;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectMainPresenter : IDrawableCustomHeight
	{
		public bool IsSelected = false;
		public event Action OnCreate;
		
		private List<IDrawableCustomHeight> elements;
		private List<Transform> parents;
		public IssueObjectPresenter presenter;
		private IssueObjectTogglePresenter toggle;

		public bool IsViewExist => presenter.IsViewExist;
		public bool isFiltered { get; set; }
		public float height => GlobalObservers.Is_Tablet.Value ? 32 : 24;
		public bool IsBroken => presenter.IsBroken;
		public string DisplayName => presenter.displayName;

		//- defs--------------------------------------------------------------------------------------------------------------
		public IssueObjectMainPresenter(IssueObjectPresenter presenter, IssueObjectTogglePresenter toggle, 
			List<Transform> parents)
		{
			// The order here is paired by index with parents: the name presenter goes under
			// parents[0] and the toggle under parents[1], so parents needs at least two entries.
			elements = new List<IDrawableCustomHeight> {presenter, toggle};
			this.presenter = presenter;
			this.toggle = toggle;
			this.parents = parents;
		}

		//- create / release---------------------------------------------------------------------------------------------
		public void Create(Transform parent)
		{
			for (int i = 0; i < elements.Count; i++)
			{
				// Uses parents[i], not the parent argument, which is ignored.
				elements[i].Create(parents[i]);
			}
			
			OnCreate?.Invoke();
		}

		public void Release()
		{
			for (int i = 0; i < elements.Count; i++)
			{
				elements[i].Release();
			}
		}

		//- set----------------------------------------------------------------------------------------------------------
		public void SetPosition(float x, float y)
		{
			foreach (var elem in elements)
			{
				// Both parts get the same coordinates; since they live under different parents,
				// this keeps them on the same line.
				elem.SetPosition(x, y);
			}
		}

		public void SetIsSelected(bool value)
		{
			IsSelected = value;
			presenter.SetIsSelected(value);
			toggle.SetIsSelected(value);
		}
		//--------------------------------------------------------------------------------------------------------------
	}
}
