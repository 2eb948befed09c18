/*
 * Holds the "search within" part of a find-items query as a list of conditions plus a scope:
 * everywhere, a custom selection, or search sets. It keeps a picker view in step with that state.
 * The scope is either picked by the user in the view or derived from loaded conditions. After
 * that, the caption, the "and N more" comment and a broken-set tooltip are rebuilt into caches and
 * pushed to the view, and the caches are also rebuilt when the language changes. When the query is
 * built, the conditions are written out joined by OR, and search sets with broken links are
 * reported as blocker errors.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using static vim.Marker;

namespace FindItems
{
	public class SearchWithinPresenter : IInteractableConsumer, IToggleConsumer, IConsumer, IConditionBuildSource, IConditionBuildBaseSource
	{
		bool IToggleConsumer.IsActive => view?.IsActive ?? false;

		/// <summary>
		/// True only while the scope is Everywhere, which RefreshCachedState and Clear keep in
		/// step.
		/// </summary>
		private EventedProperty<bool> isDefaultStateProp = new EventedProperty<bool>(true);
		public IGetEventedProperty<bool> IsDefaultStateProp => isDefaultStateProp; 

		private SearchWithinPicker view;
		private List<Condition> conditions = new List<Condition>();
		private SearchWithinScope scope = SearchWithinScope.Everywhere;

		/// <summary>
		/// These caches are filled by RefreshCachedState or RefreshSearchSetsBrokenStatus, so
		/// RefreshView can redraw, including for a view attached later, without looking up sets or
		/// scene names again.
		/// </summary>
		private string conditionCaptionCache;
		private string conditionCommentCache;
		private string brokenTooltipCache;

		public event Action OnInteracted;
		public event Action OnTestSelection;

		public SearchWithinPresenter()
		{
			// The language-change hook rebuilds the cached localized captions and tooltip.
			Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
		}

		public void Refresh(List<ralveto.Project.Props5.Search.Set.Token> expression)
		{
			conditions.Clear();

			if (expression != null)
			{
				foreach (var token in expression)
				{
					// Only condition tokens are kept. Operators and other token kinds are dropped,
					// so the scope is derived from the conditions alone.
					if (token.Type == ralveto.Project.Props5.Search.Set.TokenEnum.Condition)
					{
						conditions.Add(token.condition);
					}
				}
			}

			scope = GetScopeByConditions();
			RefreshCachedState();
			RefreshView();
		}

		public void Refresh(SearchWithinPresenter other)
		{
			conditions.Clear();

			var otherConditions = other.conditions;
			// The other presenter's conditions are copied into this presenter's own list, so
			// clearing one presenter later does not empty the other. The condition objects
			// themselves are shared.
			conditions.AddRange(otherConditions);

			scope = GetScopeByConditions();

			RefreshCachedState();
			RefreshView();
		}

		public void Clear()
		{
			conditions.Clear();
			scope = SearchWithinScope.Everywhere;
			isDefaultStateProp.Value = true;

			conditionCaptionCache = null;
			conditionCommentCache = null;
			brokenTooltipCache = null;

			if (view != null)
			{
				RefreshView();
			}
		}

		public bool CheckAnyInvalidConditions()
		{
			return false;
		}

		public void RefreshSearchSetsBrokenStatus()
		{
			brokenTooltipCache = TryGetBrokenTooltipString(scope);
			RefreshView();
		}

		public void SetView(SearchWithinPicker view)
		{
			// Handlers come off the old view before the swap, so a replaced view can no longer
			// raise events here.
			if (this.view != null)
			{
				this.view.OnInteracted -= View_OnInteracted;
				this.view.OnTestSelection -= View_OnTestSelection;
				this.view.OnUserSelectScope -= View_OnUserSelectScope;
			}

			this.view = view;
			if (view != null)
			{
				// The new view is drawn from the caches before its handlers are attached.
				RefreshView();

				view.OnInteracted += View_OnInteracted;
				view.OnTestSelection += View_OnTestSelection;
				view.OnUserSelectScope += View_OnUserSelectScope;
			}
		}

		private void RefreshLocale()
		{
			RefreshCachedState();
			RefreshView();
		}

		private void RefreshCachedState()
		{
			isDefaultStateProp.Value = scope == SearchWithinScope.Everywhere;

			GetConditionsCaptions(scope, out conditionCaptionCache, out conditionCommentCache);
			brokenTooltipCache = TryGetBrokenTooltipString(scope);
		}

		private void RefreshView()
		{
			view?.Refresh(scope, conditionCaptionCache, conditionCommentCache, brokenTooltipCache);
		}

		private void View_OnTestSelection()
		{
			OnTestSelection?.Invoke();
		}

		private void View_OnUserSelectScope(SearchWithinScope scope)
		{
			switch (scope)
			{
				case SearchWithinScope.Everywhere:
					Clear();
					break;
				case SearchWithinScope.CustomSelection:
					HandleUserSelectCurrentSelection();
					break;
				case SearchWithinScope.SearchSet:
					// No conditions change here. The picker calls HandleUserSelectSearchSet with
					// whatever the user chose.
					SearchSetPicker.Instance.Open(true, true, HandleUserSelectSearchSet, null);
					break;
				default:
					Debug.LogErrorFormat("Unknown scope selected {0}", scope);
					break;
			}
		}

		private void HandleUserSelectSearchSet(SearchSetPicker.PickerResult result)
		{
			conditions.Clear();

			foreach (var set in result.Sets)
			{
				// Sets that fail to convert (null) are skipped. If none convert, the scope falls
				// back to Everywhere.
				var setCondition = HelperV5.Convert(set);
				if (setCondition != null)
				{
					conditions.Add(setCondition);
				}
			}

			scope = conditions.Count > 0 ? SearchWithinScope.SearchSet : SearchWithinScope.Everywhere;

			RefreshCachedState();
			RefreshView();
		}

		private void HandleUserSelectCurrentSelection()
		{
			conditions.Clear();

			// A missing scene builder, tree model or selection, or an empty selection, shows a
			// notice and resets the scope to Everywhere.
			var currentSelection = SceneBuilder.Instance?.TreeModel?.GetCurrentSelection();

			if (currentSelection != null && !currentSelection.Empty)
			{
				conditions.Add(currentSelection);
				scope = SearchWithinScope.CustomSelection;
			}
			else
			{
				Trace.Information(UserText.CannotAddConditionNoSelection);
				scope = SearchWithinScope.Everywhere;
			}

			RefreshCachedState();
			RefreshView();
		}

		private void GetConditionsCaptions(SearchWithinScope scope, out string description, out string comment)
		{
			// The description defaults to the custom-selection text. For example, three picked
			// sets give the first set's name with the comment built from AndXMoreFormat and 2. A
			// single smart selection of five ids gives the first item's name with 4.
			int commentItemCount = 0;
			description = UserText.CustomSelection;

			if (scope == SearchWithinScope.SearchSet)
			{
				if (conditions.Count > 0)
				{
					if (conditions[0] is SetCondition setCondition && setCondition.Ref != null)
					{
						var loadedSearchSet = vim.Marker.api.SearchSets.GetLoaded(setCondition.Ref, true);

						description = HelperV5.TryGetSearchSetDisplayName(loadedSearchSet, setCondition.Ref);
						commentItemCount = conditions.Count - 1;
					}
				}
			}
			else if (scope == SearchWithinScope.CustomSelection && conditions.Count > 0)
			{
				// A name is only used for exactly one smart selection wrapping a non-empty plain
				// selection. Any other shape keeps the default text and no comment.
				if (conditions[0] is SmartSelectionCondition smartSelectionCondition &&
					smartSelectionCondition.Count == 1 &&
					smartSelectionCondition.Items[0] is SelectionCondition selectionCondition &&
					selectionCondition.Count > 0)
				{
					var firstId = selectionCondition.Items[0];
					var caption = SceneBuilder.Instance?.TreeModel?.GetEvvirelName(firstId);

					if (!string.IsNullOrEmpty(caption))
					{
						description = caption;
						commentItemCount = selectionCondition.Count - 1;
					}
				}
			}

			// With no extra items the comment is null, not an empty string.
			comment = commentItemCount > 0 ? string.Format(UserText.AndXMoreFormat, commentItemCount) : null;
		}

		private string TryGetBrokenTooltipString(SearchWithinScope scope)
		{
			// The tooltip only applies to SearchSet scope. It gets one line per set that is
			// missing or has a non-empty status string, and stays null when there are none.
			string tooltipResult = null;

			if (scope == SearchWithinScope.SearchSet)
			{
				List<string> msgList = null;

				foreach (var condition in conditions)
				{
					if (condition is SetCondition setCondition)
					{
						SetRef setNodeReference = setCondition.Ref;
						var loadedSearchSet = setNodeReference == null ? null : vim.Marker.api.SearchSets.GetLoaded(setNodeReference.GUID);

						string msg;
						if (loadedSearchSet == null)
						{
							var msgName = HelperV5.TryGetSearchSetDisplayName(loadedSearchSet, setNodeReference);
							msg = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), msgName);
						}
						else
						{
							msg = HelperV5.searchSetStatusUtil.GetNodeStatusString(loadedSearchSet);
						}

						if (!string.IsNullOrEmpty(msg))
						{
							if (msgList == null)
							{
								// The list is created only when the first message arrives, so a
								// null result means no problems were found.
								msgList = new List<string>();
							}

							msgList.Add(msg);
						}
					}
				}

				if (msgList != null)
				{
					tooltipResult = ListUtil.FormStringGeneric(msgList, "\n", null);
				}
			}

			return tooltipResult;
		}

		private SearchWithinScope GetScopeByConditions()
		{
			SearchWithinScope result;

			if (conditions.Count == 0)
			{
				result = SearchWithinScope.Everywhere;
			}
			else if (conditions.TrueForAll(x => x is SetCondition))
			{
				result = SearchWithinScope.SearchSet;
			}
			else
			{
				result = SearchWithinScope.CustomSelection;
			}

			return result;
		}

		public void FillInConditionExpression(IConditionBuilder conditionBuilder)
		{
			// The counter puts an OR between conditions but not after the last one. For example,
			// three conditions start the counter at 2 and give C1 OR C2 OR C3.
			int condCounter = conditions.Count - 1;

			foreach (var condition in conditions)
			{
				conditionBuilder.AddCondition(condition);

				if (condCounter > 0)
				{
					conditionBuilder.AddLogical((LogicalOP.OR, false));
					condCounter--;
				}
			}
		}

		public void GetBlockerErrors(List<string> errorOutputList)
		{
			foreach (var condition in conditions)
			{
				if (condition is SetCondition setCondition)
				{
					SetRef setNodeReference = setCondition.Ref;
					var loadedSearchSet = setNodeReference == null ? null : vim.Marker.api.SearchSets.GetLoaded(setNodeReference.GUID);
					// A set that cannot be loaded counts as BrokenLink, so a missing set is always
					// reported.
					var loadedStatus = loadedSearchSet?.Status ?? vim.MarkerSearchSet.SearchSetStatus.BrokenLink;

					if (loadedStatus == vim.MarkerSearchSet.SearchSetStatus.BrokenLink)
					{
						string msg;
						if (loadedSearchSet == null)
						{
							var msgName = HelperV5.TryGetSearchSetDisplayName(loadedSearchSet, setNodeReference);
							msg = string.Format(UserText.GetLocalizedString("Search Set \"{0}\" is missing."), msgName);
						}
						else
						{
							msg = HelperV5.searchSetStatusUtil.GetNodeStatusString(loadedSearchSet);
						}

						errorOutputList.Add(msg);
					}
				}
			}
		}

		private void View_OnInteracted()
		{
			OnInteracted?.Invoke();
		}

		public void Consume(IReusableData inputData)
		{
			// Input only reaches an attached view while it is active.
			if (view != null)
			{
				if (view.IsActive)
				{
					view.Consume(inputData);
				}
			}
		}

		public void Fill(Input2Log log)
		{
			view?.Fill(log);
		}
	}
}
