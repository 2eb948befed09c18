/*
 * Flattens a tree of condition presenters into a token list and passes it to HelperV5, which turns
 * it into either a search set or a single condition. Each Try method first validates the source,
 * then resets the list, then lets the source call back AddCondition, AddLogical and the bracket
 * methods in order. A logical operator is held as pending and written only when the next condition
 * or left bracket arrives. The builder therefore keeps state across these callbacks, and one
 * instance serves one build at a time.
 */
#nullable enable

using aux;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;
using SearchSet = ralveto.Project.Props5.Search.Set;

namespace FindItems
{
	public class ConditionBuilder : IConditionBuilder
	{
		private List<Token> expression;
		/// <summary>
		/// Pending operator from AddLogical; null when none is queued.
		/// </summary>
		private (LogicalOP logicalOP, bool isInverted)? currentLogical;

		public SearchSet? TryBuildSearchSet(IConditionBuildSource source, bool isPrune, SearchSet.ResolutionEnum filter, out string errorCaption)
		{
			if (CheckAllConditionsValid(source))
			{
				errorCaption = null;
				expression = new List<Token>();

				source.FillInConditionExpression(this);

				return HelperV5.GetSearchSetFromTokens(expression, isPrune, filter);
			}

			// This path checks only condition validity; blocker errors from GetBlockerErrors are
			// not collected here.
			errorCaption = UserText.FI_ConditionsNotComplete;

			return null;
		}

		public Condition? TryBuildCondition(IConditionBuildSource source, out string errorCaption)
		{
			return TryBuildCondition(source, false, default, out errorCaption);
		}

		public Condition? TryBuildCondition(IConditionBuildSource source, bool isPrune, SearchSet.ResolutionEnum filter, out string errorCaption)
		{
			// Combines the source's blocker errors with the incomplete-conditions message, and
			// builds only when the combined list is empty.
			if (CheckCanBuildCondition(source, out errorCaption))
			{
				expression = new List<Token>();

				source.FillInConditionExpression(this);

				return HelperV5.GetSetConditionFromTokens(expression, isPrune, filter);
			}
			return null;
		}

		public void AddCondition(Condition condition)
		{
			TryAddCurrentLogical();

			var token = HelperV5.CreateConditionToken(condition);

			expression.Add(token);
		}

		public void AddLogical((LogicalOP logicalOP, bool isInverted) logical)
		{
			// Overwrites any earlier pending operator, so two AddLogical calls in a row keep only
			// the second.
			currentLogical = logical;
		}

		public void AddLeftBracket()
		{
			TryAddCurrentLogical();
			expression.Add(new Token(SearchSet.TokenEnum.LeftBracket));
		}

		public void AddRightBracket()
		{
			expression.Add(new Token(SearchSet.TokenEnum.RightBracket));
		}

		public void AddSearchIn()
		{
			expression.Add(new Token(SearchSet.TokenEnum.SEARCH_IN));
		}

		private void TryAddCurrentLogical()
		{
			if (currentLogical.HasValue)
			{
				var (logicalOP, isInverted) = currentLogical.Value;

				bool hasBefore = expression.Count > 0;
				var prevToken = hasBefore ? expression[expression.Count - 1] : null;

				// AND or OR is written only after a condition or a closing bracket. An operator at
				// the very start, or right after a left bracket or SEARCH_IN, is dropped, but its
				// NOT still applies. For example, pending (OR, true) after LeftBracket adds only
				// NOT.
				if (hasBefore && (prevToken.Type == SearchSet.TokenEnum.RightBracket || prevToken.Type == SearchSet.TokenEnum.Condition))
				{
					if (logicalOP == LogicalOP.AND)
					{
						expression.Add(new Token(SearchSet.TokenEnum.AND));
					}
					else if (logicalOP == LogicalOP.OR)
					{
						expression.Add(new Token(SearchSet.TokenEnum.OR));
					}
				}
				if (isInverted)
				{
					expression.Add(new Token(SearchSet.TokenEnum.NOT));
				}

				// Cleared so each queued operator is emitted once.
				currentLogical = null;
			}
		}

		private bool CheckAllConditionsValid(IConditionBuildSource source)
		{
			return !source.CheckAnyInvalidConditions();
		}

		private bool CheckCanBuildCondition(IConditionBuildSource source, out string errorCaption)
		{
			var errorsList = new List<string>();
			source.GetBlockerErrors(errorsList);

			if (!CheckAllConditionsValid(source))
			{
				errorsList.Add(UserText.FI_ConditionsNotComplete);
			}

			return CheckCanBuildCondition(errorsList, out errorCaption);
		}

		private bool CheckCanBuildCondition(List<string> errorsList, out string errorCaption)
		{
			bool result = false;
			// With no errors the caption is empty and the method returns true. A single error is
			// used as is, and several are joined by ListUtil.FormStringGeneric with a newline
			// separator.
			if (errorsList.Count == 0)
			{
				errorCaption = string.Empty;
				result = true;
			}
			else if (errorsList.Count == 1)
			{
				errorCaption = errorsList[0];
			}
			else
			{
				errorCaption = ListUtil.FormStringGeneric(errorsList, "\n");
			}

			return result;
		}
	}
}
