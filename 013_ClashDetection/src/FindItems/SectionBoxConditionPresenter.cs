/*
 * Presents one section-box condition in the condition list and passes the view's test-selection,
 * apply-to-3D, edit and use-current-section-box requests on as its own events. A condition counts
 * as valid only when it has exactly six section-cut planes. That rule gates both the valid state
 * and GetPlanesCopy.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using static vim.Marker;

namespace FindItems
{
	public class SectionBoxConditionPresenter : BaseSingleConditionPresenter<SectionBoxConditionView, SectionBoxSettingsDropdown>
	{
		public event Action OnTestSelectionRequested;
		public event Action OnApplyTo3D_Requested;
		public event Action<List<Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
		public event Action OnEdit_Requested;

		public SectionBoxCondition condition { get; private set; }

		public List<Plane> GetPlanesCopy()
		{
			// A new list is returned, so callers can change it without changing the condition's
			// planes. Invalid conditions give null.
			if (IsValidProp.Value)
			{
				return new List<Plane>(condition.Sectioncuts);
			}
			return null;
		}

		public SectionBoxConditionPresenter(SectionBoxConditionView prefab, bool isInGroup) :
			base(prefab, isInGroup)
		{
			height = prefab.Height;
		}

		public void Refresh(SectionBoxCondition condition)
		{
			this.condition = condition;

			// A null condition or plane list makes the comparison false, so it counts as invalid,
			// as does any count other than 6.
			SetIsValid(condition?.Sectioncuts?.Count == 6);
			RefreshView();
		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			// The base subscriptions run first. Each handler added here is removed in
			// UnsubscribeFromView.
			View.OnTestSelectionClick += View_OnTestSelectionClick;
			View.OnApplyTo3D_Requested += View_OnApplyTo3D_Requested;
			View.OnEditRequested += View_OnEditRequested;
			View.OnUseCurrent3DSectionBoxAsCondition_Requested += View_OnUseCurrent3DSectionBoxAsCondition_Requested;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();
			View.OnTestSelectionClick -= View_OnTestSelectionClick;
			View.OnApplyTo3D_Requested -= View_OnApplyTo3D_Requested;
			View.OnEditRequested -= View_OnEditRequested;
			View.OnUseCurrent3DSectionBoxAsCondition_Requested -= View_OnUseCurrent3DSectionBoxAsCondition_Requested;
		}

		private void View_OnTestSelectionClick()
		{
			OnTestSelectionRequested?.Invoke();
		}

		private void View_OnUseCurrent3DSectionBoxAsCondition_Requested(List<Plane> planes)
		{
			OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(planes);
		}

		private void View_OnEditRequested()
		{
			OnEdit_Requested?.Invoke();
		}

		private void View_OnApplyTo3D_Requested()
		{
			OnApplyTo3D_Requested?.Invoke();
		}

		protected override Condition GetCondition()
		{
			// The stored condition is returned as is, which is null if Refresh was given null.
			return condition;
		}

		public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
		{
			return cloner.Clone(this);
		}
	}
}
