/*
 * Sits between the find-items window and its condition list. Each edit is passed on to the list,
 * and then the three string-matching flags in the flags dropdown are worked out again from the
 * property conditions now in the list. Refresh loads a whole search set and sets the prune-below
 * and elements-only toggles from it. ResetToDefaultState empties the list and puts back the
 * default flags and toggles. Input goes to each dropdown only while it is active, and then always
 * to the list.
 */
using System;
using input2;
using System.Collections.Generic;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;
using System.Linq;

namespace FindItems
{
	public class Context : IConsumer
	{
		public IAdvancedGestureHandler GestureHandler => conditionList.GestureHandler;
		public IGestureHandler BlockersHandler => conditionList.BlockersHandler;

		private FindItemsConditionList conditionList => view.conditionList;

		public FindItemsWindow view;

		public Context(FindItemsWindow view)
		{
			this.view = view;
		}

		public void ResetToDefaultState()
		{
			conditionList.ResetToDefaultState();
			ResetFlagsAndGlobalOptions();
		}

		public void SetLoadingView(bool isLoading)
		{
			view.loadingHolder.SetActive(isLoading);

			if (isLoading)
			{
				view.loadingAnim.Play();
			}
			else
			{
				view.loadingAnim.Stop();
			}
		}

		public void Refresh(Set searchSet)
		{
			// A null set turns both toggles off, because the null-propagated comparisons give
			// false.
			view.pruneBelowResultTgl.SetState(searchSet?.IsPruneBelow ?? false);
			view.elementsOnlyTgl.SetState(searchSet?.Resolution == Set.ResolutionEnum.FirstObject);
			conditionList.Refresh(searchSet?.Expression);
			RefreshFlagsStateFromList();
		}

		public void AddCondition(GroupPresenter targetGroup, Condition condition)
		{
			conditionList.TryAddConditions(targetGroup, new List<Condition> { condition });
			RefreshFlagsStateFromList();
		}

		public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
		{
			conditionList.ReplaceCondition(presenter, condition);
			RefreshFlagsStateFromList();
		}

		public void AddPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
		{
			List<PropertyCondition> converted = HelperV5.Convert(attribValues, flags);
			// No target group is passed, so the list decides where the converted conditions go.
			conditionList.TryAddConditions(null, converted);
		}

		public void RefreshByPropertyConditions(List<AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
		{
			// Resetting first means the converted conditions replace the current content instead
			// of joining it.
			ResetToDefaultState();
			AddPropertyConditions(attribValues, flags);
		}

		public void TryAddTokens(GroupPresenter targetGroup, List<Set.Token> expression)
		{
			conditionList.TryAddTokens(targetGroup, expression);
			RefreshFlagsStateFromList();
		}

		public void AddUnpackedSearchset(GroupPresenter group, Set sSet)
		{
			// This only raises a warning. The tokens, including any SEARCH_IN ones, are still
			// passed on unchanged.
			if (sSet.Expression.Any(x => x.Type == Set.TokenEnum.SEARCH_IN))
				aux.Trace.Warning(aux.UserText.GetLocalizedString("Search within part could not be included"));

			// A multi-token expression such as [A, AND, B] (count 3) is wrapped in a new group, so
			// its operators apply only inside that group. A single token is added directly.
			if (sSet.Expression.Count > 1)
			{
				conditionList.TryAddTokensAsNewGroup(group, sSet.Expression);
			}
			else
			{
				conditionList.TryAddTokens(group, sSet.Expression);				
			}

			RefreshFlagsStateFromList();
		}

		public void ReplaceBySearchsetConditions(ISingleConditionPresenter presenter, Set sSet)
		{
			// A one-token set's condition replaces the presenter's condition directly. Any other
			// count, including zero, goes through the new-group replacement.
			if (sSet.Expression.Count == 1)
			{
				conditionList.ReplaceCondition(presenter, sSet.Expression[0].condition);
			}
			else
			{
				conditionList.ReplaceConditionByConditionsAsNewGroup(presenter, sSet.Expression);
			}

			RefreshFlagsStateFromList();
		}

		public void HandlePropertyConditionFlagChanged()
		{
			RefreshFlagsStateFromList();
		}

		public void RemoveInvalidConditions()
		{
			conditionList.RemoveInvalidConditions();
			RefreshFlagsStateFromList();
		}

		private void ResetFlagsAndGlobalOptions()
		{
			// Defaults are all flags set to ALL, elements-only on and prune-below off.
			view.flagsDropdown.SetState(FlagState.ALL, FlagState.ALL, FlagState.ALL);
			view.elementsOnlyTgl.SetState(true);
			view.pruneBelowResultTgl.SetState(false);
		}

		private void RefreshFlagsStateFromList()
		{
			// The flags are queried in the order case, character widths, diacritics. Each state is
			// mapped through GetOppositeOrSome and passed to the dropdown in that same order.
			FlagState caption = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueCase);
			FlagState comment = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths);
			FlagState caseSensitive = conditionList.CheckPropertyConditionFlag(PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics);

			view.flagsDropdown.SetState(caption.GetOppositeOrSome(), comment.GetOppositeOrSome(), caseSensitive.GetOppositeOrSome());
		}

		public void Consume(IReusableData inputData)
		{
			// Each dropdown only sees input while it is active. The condition list always gets it,
			// after the dropdowns.
			if (view.saveAsSetDropdown.IsActive)
				view.saveAsSetDropdown.Consume(inputData);

			if (view.flagsDropdown.IsActive)
				view.flagsDropdown.Consume(inputData);

			conditionList.Consume(inputData);
		}

		public void Fill(Input2Log log)
		{
			// Logging follows the same order as Consume, but the dropdowns are included whether or
			// not they are active.
			view.saveAsSetDropdown.Fill(log);
			view.flagsDropdown.Fill(log);
			conditionList.Fill(log);
		}
	}
}
