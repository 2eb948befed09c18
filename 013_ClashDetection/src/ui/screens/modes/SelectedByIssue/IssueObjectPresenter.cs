/*
 * Presents one selection name stored on an issue as a row. The constructor takes the first entity
 * of the selection; when there is none, the row is marked broken and shows the stored name with no
 * icon. For a present entity, the display name is the entity's current scene-tree name, and the
 * stored name is appended as an old name when the two differ. State such as selection is kept even
 * while no view exists, and RefreshView applies it when a view is created. Click events from the
 * view are passed on through this presenter's own events.
 */
using System;
using ui6;
using UnityEngine;
using vim;

namespace ui.screens.modes.SelectedByIssue
{
	public class IssueObjectPresenter : Presenter<IssueObjectElement> , IDrawableCustomHeight
	{
		
		public bool IsSelected { get; private set; }
		public string displayName { get; private set; } = string.Empty;
		public bool IsBroken { get; private set; }
		
		public float height => GlobalObservers.Is_Tablet.Value ? 32 : 24;
		public vim.Marker.SelectionName selectionName { get; private set; }

		public event System.Action OnClick;
		public event System.Action OnDoubleClick;

		private float lastWidth = 0f;
		private Sprite cachedIcon;
		private ralveto.Project.Props5.EntityID entity;

		
		/// <summary>
		/// The icon is looked up once and then cached; RefreshView reads it only for rows that are
		/// not broken.
		/// </summary>
		private Sprite objectIcon
		{
			get
			{
				if (cachedIcon == null)
				{
					cachedIcon = HelperV5.GetIconForEntity(entity, allowUnloadedLinkIcon:true);
				}
				return cachedIcon;
			}
		}
		

		//- ctor---------------------------------------------------------------------------------------------------------
		public IssueObjectPresenter(IssueObjectElement prefab, vim.Marker.SelectionName selectionName) : base(prefab)
		{
			this.selectionName = selectionName;
			// A null or empty Entities list is treated the same as a missing object.
			if (selectionName.Entities?.Count > 0)
			{
				entity = selectionName.Entities[0];
				IsBroken = false;
			}
			else
			{
				entity = ralveto.Project.Props5.EntityID.Empty;
				IsBroken = true;
			}
			
			RefreshDisplayName();
		}

		//- refresh name -------------------------------------------------------------------------------------------------
		private void RefreshDisplayName()
		{
			displayName = null;
			if (!entity.IsEmpty)
			{
				// If SceneBuilder.Instance is null, currentName is null and differs from the
				// stored name, so the fallback format is used with an empty current part.
				string currentName = SceneBuilder.Instance?.TreeModel.GetEvvirelName(entity);

				if (currentName == selectionName.Name)
				{ 
					displayName = currentName; 
				}
				else
				{ 
					// For example, current "Wall A" and stored "Wall 1" give "Wall A (" +
					// aux.UserText.Old + ": Wall 1)".
					displayName = $"{currentName} ({aux.UserText.Old}: {selectionName.Name})";
				}

			}
			else
			{ 
				displayName = selectionName.Name; 
			}
			
			// Ensures displayName is never null, even when the stored name is null.
			displayName = displayName ?? string.Empty;
		}

		//- view refresh and sub/unsub -----------------------------------------------------------------------------------
		protected override void RefreshView()
		{
			View.SetName(displayName);
			View.SetIsSelected(IsSelected);
			View.SetIsBroken(IsBroken);
			View.SetHeight(height);

			// Broken rows keep whatever sprite the view had, since SetIsBroken hides that icon
			// anyway.
			if (!IsBroken)
				View.SetIcon(objectIcon);
		}

		protected override void SubscribeForView()
		{
			if (!IsViewExist) 
				return;
			
			View.OnClick += OnClick_Handler;
			View.OnDoubleClick += OnDoubleClick_Handler;
		}

		protected override void UnsubscribeFromView()
		{
			if (!IsViewExist) 
				return;
			
			View.OnClick -= OnClick_Handler;
			View.OnDoubleClick -= OnDoubleClick_Handler;
		}

		private void OnDoubleClick_Handler()
		{
			OnDoubleClick?.Invoke();
		}

		private void OnClick_Handler()
		{
			OnClick?.Invoke();
		}

		//- set----------------------------------------------------------------------------------------------------------
		public void SetIsSelected(bool value)
		{
			IsSelected = value;
			// The flag is always stored, so a view created later still gets the right state
			// through RefreshView.
			if (IsViewExist) 
				View.SetIsSelected(value);
		}

		//- get width----------------------------------------------------------------------------------------------------
		public float GetWidth()
		{
			// Zero means "not measured yet": the result stays 0 until a view exists, and after
			// that the first measured width is reused.
			if (lastWidth == 0f && IsViewExist)
				lastWidth = View.GetWidth();
			return lastWidth;
		}
	}
}
