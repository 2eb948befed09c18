/*
 * Abstract presenter for one search condition row. It forwards the view's interaction, close and
 * menu events to its own listeners and exposes the view's drag, view and blocker rectangles while
 * a view exists. It also tracks a validity flag that subclasses set through SetIsValid.
 * FillInConditionExpression asks the subclass for its condition through GetCondition and adds it
 * to a builder only while that flag is true, so an incomplete row adds no token.
 */
#nullable enable

using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public abstract class BaseSingleConditionPresenter<T, DD> : Presenter<T>, ISingleConditionPresenter, IConditionLikeItemPresenter
		where T : BaseConditionView<DD> where DD : FindItemsSettingsDropdown
	{
		public float height { get; protected set; }


		public event Action? OnInteracted;
		public event Action? OnCloseRequested;
		public event Action<FindItemsSettingsDropdown.MenuAction>? OnMenuActionClicked;

		public IGetEventedProperty<bool> IsValidProp => isValidProp;

		private EventedProperty<bool> isValidProp = new EventedProperty<bool>();

		private bool isInGroup;


		public BaseSingleConditionPresenter(T prefab, bool isInGroup) : base(prefab)
		{
			this.isInGroup = isInGroup;
		}

		/// <summary>
		/// Inverts the validity flag; a true result means this row blocks building.
		/// </summary>
		public bool CheckAnyInvalidConditions()
		{
			return !isValidProp.Value;
		}

		protected void SetIsValid(bool isValid)
		{
			isValidProp.Value = isValid;
		}

		/// <summary>
		/// Each area accessor does nothing or returns null once the view is gone, so callers must
		/// handle a missing rectangle.
		/// </summary>
		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			if (IsViewExist)
			{
				View.GetActiveGesturesBlockers(list);
			}
		}

		public RectTransform GetActiveDragableArea()
		{
			if (IsViewExist)
			{
				return View.DragArea;
			}
			return null;
		}

		public RectTransform GetActiveViewArea()
		{
			if (IsViewExist)
			{
				return View.RectTransform;
			}
			return null;
		}

		public void CollapseDropdowns()
		{
			if (IsViewExist)
			{
				View.CollapseDropdowns();
			}
		}

		protected override void RefreshView()
		{
			if (IsViewExist)
			{
				// The header offset depends on whether the row sits inside a group, fixed at
				// construction.
				View.RefreshHeaderOffset(isInGroup);
			}
		}

		/// <summary>
		/// Unsubscribe must remove exactly these handlers, or a rebound view would forward each
		/// event twice.
		/// </summary>
		protected override void SubscribeForView()
		{
			View.OnInteracted += View_OnInteracted;
			View.OnCloseRequested += View_OnCloseRequested;
			View.OnMenuActionClicked += View_OnMenuActionClicked;
		}

		protected override void UnsubscribeFromView()
		{
			View.OnInteracted -= View_OnInteracted;
			View.OnCloseRequested -= View_OnCloseRequested;
			View.OnMenuActionClicked -= View_OnMenuActionClicked;
		}

		private void View_OnMenuActionClicked(FindItemsSettingsDropdown.MenuAction actionType)
		{
			OnMenuActionClicked?.Invoke(actionType);
		}

		private void View_OnCloseRequested()
		{
			OnCloseRequested?.Invoke();
		}

		private void View_OnInteracted()
		{
			OnInteracted?.Invoke();
		}

		public virtual void SetAvailableWidth(float availableWidth)
		{
			// left for inheritance
		}

		public virtual void GetBlockerErrors(List<string> errorOutputList)
		{
			// left for inheritance
		}

		public void FillInConditionExpression(IConditionBuilder conditionBuilder)
		{
			// An invalid row adds nothing, so a logical operator queued in the builder before it
			// stays pending for the next condition or bracket.
			if (IsValidProp.Value)
			{
				Condition condition = GetCondition();
				conditionBuilder.AddCondition(condition);
			}
		}

		protected abstract Condition GetCondition();

		public abstract IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner);

		public bool IsActive => IsViewExist;

		/// <summary>
		/// Input is dropped while no view exists.
		/// </summary>
		public void Consume(IReusableData inputData) => View?.Consume(inputData);

		public void Fill(Input2Log log) => View?.Fill(log);
	}
}
