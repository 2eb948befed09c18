/*
 * Presents a smart-selection condition whose mode the user can switch in the view. The chosen mode
 * is kept apart from the base condition, and GetCondition builds a new condition only when the two
 * differ.
 */
using System;
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public class SelectionConditionPresenter : BaseSingleConditionPresenter<SelectionConditionView, FindItemsSettingsDropdown>
	{
		public event Action OnTestSelectionRequested;

		public SmartSelectionCondition BaseSmartSelection { get; private set; }
		public SmartSelectionCondition.ModeEnum CurrentSelectedMode { get; private set; }

		public SelectionConditionPresenter(SelectionConditionView prefab, bool isInGroup) :
			base(prefab, isInGroup)
		{
			height = prefab.Height;
		}

		public void Refresh(SmartSelectionCondition smartSelection, SmartSelectionCondition.ModeEnum mode)
		{
			BaseSmartSelection = smartSelection;
			CurrentSelectedMode = mode;

			// Validity depends only on having a base condition. The mode is not checked.
			SetIsValid(BaseSmartSelection != null);
			RefreshView();
		}

		protected override void RefreshView()
		{
			base.RefreshView();

			if (IsViewExist)
			{
				View.Refresh(CurrentSelectedMode);
			}
		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			View.OnTestSelectionClick += View_OnTestSelectionClick;
			View.OnModeSelectionChange += View_OnModeSelectionChange;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();
			View.OnTestSelectionClick -= View_OnTestSelectionClick;
			View.OnModeSelectionChange -= View_OnModeSelectionChange;
		}

		protected override Condition GetCondition()
		{
			SmartSelectionCondition result;

			// GetCondition needs a non-null BaseSmartSelection. When the mode is unchanged the
			// base is returned as is; otherwise a new condition reuses the base items with the
			// chosen mode.
			if (BaseSmartSelection.Mode == CurrentSelectedMode)
			{
				result = BaseSmartSelection;
			}
			else
			{
				result = new SmartSelectionCondition(CurrentSelectedMode, BaseSmartSelection.Items);
			}

			return result;
		}

		private void View_OnModeSelectionChange(SmartSelectionCondition.ModeEnum mode)
		{
			// A mode change only updates the presenter and its view. The base condition stays
			// untouched until GetCondition is called.
			CurrentSelectedMode = mode;
			RefreshView();
		}

		private void View_OnTestSelectionClick()
		{
			OnTestSelectionRequested?.Invoke();
		}

		public override IConditionLikeItemPresenter CreateCloneIn(IConditionLikeItemCloner cloner)
		{
			return cloner.Clone(this);
		}
	}
}
