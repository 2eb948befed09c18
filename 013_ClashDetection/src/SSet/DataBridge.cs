/*
 * Static layer between the search-set UI and Marker.api.SearchSets, with one method each to load,
 * change, add and delete sets. It also merges a group of sets into one OR-combined SetCondition
 * and applies a condition to the scene as a selection-preserving visual operation. The merge runs
 * in one of two ways. A synchronous path converts the in-memory sets directly. An async path
 * fetches each set through the API inside a cancellable waiting-window operation and collects
 * per-set load errors. Results go back through callbacks that carry a BuildListResult status.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.MarkerAPI;
using static SceneBuilder;

namespace SSet
{
    using Marker = vim.Marker;
    public static class DataBridge
    {
        /// <summary>
        /// CANCELED_BY_USER is reported when the token is cancelled. DONE_WITH_ERRORS is reported
        /// when at least one set failed to load but a condition was still built from the rest.
        /// </summary>
        public enum BuildListResult
        {
            DONE,
            EMPTY_LIST,
            DONE_WITH_ERRORS,
            CANCELED_BY_USER
        }

        /// <summary>
        /// Carries the merged condition out of the background operation. Condition is null when
        /// IsCanceled is true.
        /// </summary>
        public struct BuildConditionResult
        {
            public bool IsCanceled;
            public ralveto.Project.Props5.Search.SetCondition Condition;
            public List<string> Errors;

            public BuildConditionResult(ralveto.Project.Props5.Search.SetCondition cond, bool canceled)
            {
                Condition = cond;
                IsCanceled = canceled;
                Errors = new List<string>();
            }
        }

        /// <summary>
        /// Receives the API's out list in LoadSearchSets and is emptied again after its contents
        /// are copied to the caller's list.
        /// </summary>
        private static List<MarkerSearchSet> setBuffer = new List<MarkerSearchSet>();

        public static SearchSetsAPI searchSetAPI => Marker.api.SearchSets;

        /// <summary>
        /// A null list is ignored. Otherwise the caller's list is cleared and refilled with every
        /// set the API reports as loaded.
        /// </summary>
        public static void LoadSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null)
            {
                list.Clear();
                Marker.api.SearchSets.GetAllLoaded(out setBuffer);
                list.AddRange(setBuffer);
                setBuffer.Clear();
            }
        }

        /// <summary>
        /// The callback gets false for a null or empty list without calling the API. Otherwise it
        /// gets the API result's IsOk before any error is logged.
        /// </summary>
        public static void UpdateSearchSets(List<MarkerSearchSet> sets, Action<bool> callback = null)
        {
            if (sets != null && sets.Count > 0)
            {
                ResultInfo resultInfo = Marker.api.SearchSets.Change(sets);
                callback?.Invoke(resultInfo.IsOk);

                if (!resultInfo.IsOk)
                {
                    UnityEngine.Debug.LogError(string.Format("Can't change searchSet. Error: {0}", resultInfo));
                }
            }
            else
            {
                callback?.Invoke(false);
            }
        }

        /// <summary>
        /// Same check as the callback overload, but the outcome is returned as a ResultInfo: an
        /// empty or null list gives an Error result instead of calling the API.
        /// </summary>
        public static ResultInfo UpdateSearchSets(List<MarkerSearchSet> sets)
        {
            if (sets != null && sets.Count > 0)
                return Marker.api.SearchSets.Change(sets);
            else
                return new ResultInfo(Result.Error, "List of sets null or empty");
        }

        /// <summary>
        /// A null or empty list is skipped silently, and a failed add is only logged, not reported
        /// to the caller.
        /// </summary>
        public static void AddSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null && list.Count > 0)
            {
                ResultInfo resultInfo = Marker.api.SearchSets.Add(list);

                if (!resultInfo.IsOk)
                {
                    UnityEngine.Debug.LogError(string.Format("Can't add searchSet. Error: {0}", resultInfo));
                }
            }
        }

        public static void RemoveSearchSets(List<MarkerSearchSet> list)
        {
            if (list != null && list.Count > 0)
            {
                ResultInfo resultInfo = Marker.api.SearchSets.Delete(list);

                if (!resultInfo.IsOk)
                {
                    UnityEngine.Debug.LogError(string.Format("Can't remove searchSet. Error: {0}", resultInfo));
                }
            }
        }

        /// <summary>
        /// Builds the condition from the sets' in-memory data through HelperV5.Convert without
        /// fetching anything from the API, so it always reports DONE or EMPTY_LIST.
        /// </summary>
        public static void BuildConditionListWitoutLoadSets(Set.ResolutionEnum filter, List<MarkerSearchSet> list, Action<BuildListResult, SetCondition> callback)
        {
            if (list.Count == 0)
            {
                // When the list is empty, every row in the scene tree is unselected inside a
                // CollectChangedVisualState scope before EMPTY_LIST is reported.
                using (new CollectChangedVisualState(false))
                {
                    SceneBuilder.Instance.TreeModel?.UnSelectedAll();
                }

                callback?.Invoke(BuildListResult.EMPTY_LIST, null);
                return;
            }

            List<SetCondition> conditions = new List<SetCondition>();
            foreach (MarkerSearchSet mss in list)
            {
                SetCondition c = HelperV5.Convert(mss);
                conditions.Add(c);
            }

            SetCondition sC = GetSetConditionFromSetConditions(conditions, filter);

            callback?.Invoke(BuildListResult.DONE, sC);
        }

        /// <summary>
        /// Declared async void, so the method returns to its caller at the first await and results
        /// arrive only through the callback. Errors is null only for EMPTY_LIST and
        /// CANCELED_BY_USER.
        /// </summary>
        public static async void BuildConditionList(Set.ResolutionEnum filter, List<MarkerSearchSet> list, Action<BuildListResult, SetCondition, List<string>> callback)
        {
            if (list.Count == 0)
            {
                using (new CollectChangedVisualState(false))
                {
                    SceneBuilder.Instance.TreeModel?.UnSelectedAll();
                }

                callback?.Invoke(BuildListResult.EMPTY_LIST, null, null);
                return;
            }

            // The work runs as a queued operation of the waiting window, which supplies the
            // cancellation token passed to the loader.
            BuildConditionResult buildConditionResult =
                await WindowWaitingForOperationsEnd.EnqueueThreadingOperation(
                    "Build SetCondition from searchSets",
                    (CancellationToken cancel) => LoadAllSetsAndBuildSetCondition(list, cancel, filter));

            if (buildConditionResult.IsCanceled)
            {
                callback?.Invoke(BuildListResult.CANCELED_BY_USER, null, null);
            }
            else
            {
                BuildListResult r = (buildConditionResult.Errors?.Count ?? 0) == 0
                    ? BuildListResult.DONE
                    : BuildListResult.DONE_WITH_ERRORS;
                callback?.Invoke(r, buildConditionResult.Condition, buildConditionResult.Errors);
            }
        }

        /// <summary>
        /// Fetches the sets one at a time. Cancellation is checked before each fetch and again at
        /// the end, so a cancel that arrives mid-list discards all conditions built so far. A set
        /// that fails to load adds a caption to errors and is left out of the merged condition.
        /// </summary>
        public static async Task<BuildConditionResult> LoadAllSetsAndBuildSetCondition(List<MarkerSearchSet> list, CancellationToken token, Set.ResolutionEnum filter)
        {
            List<SetCondition> conditions = new List<SetCondition>();
            List<string> errors = new List<string>();

            foreach (MarkerSearchSet mss in list)
            {
                if (token.IsCancellationRequested) break;
                SearchSetsAPI.GetSetResult result = await searchSetAPI.GetSetAsync(mss, token, true);
                if (result.result.IsOk)
                {
                    SetCondition c = new SetCondition(Marker.api.SearchSets.GetSetRef(mss), result.set);
                    conditions.Add(c);
                }
                else
                {
                    string error = HelperV5.GetSearchSetLoadErrorCaption(mss, result.result);
                    errors.Add(error);
                }
            }

            if (token.IsCancellationRequested) return new BuildConditionResult(null, true);

            SetCondition sC = GetSetConditionFromSetConditions(conditions, filter);
            return new BuildConditionResult(sC, false) { Errors = errors };
        }

        /// <summary>
        /// One condition is returned unchanged. For several, the tokens alternate with OR: three
        /// conditions give [C1, OR, C2, OR, C3]. An empty list reaches HelperV5 as an empty token
        /// list.
        /// </summary>
        public static SetCondition GetSetConditionFromSetConditions(List<SetCondition> list, Set.ResolutionEnum filter)
        {
            if (list.Count == 1)
                return list[0];
            else
            {
                List<Set.Token> tokens = new List<Set.Token>();
                list.ForEach(c =>
                 {
                     if (tokens.Count > 0)
                         tokens.Add(new Set.Token(Set.TokenEnum.OR));

                     tokens.Add(new Set.Token(Set.TokenEnum.Condition, c));
                 });
                return HelperV5.GetSetConditionFromTokens(tokens, false, filter);
            }
        }

        /// <summary>
        /// Wraps the condition in a SmartSelection with mode Selected and applies it without
        /// clearing the current selection.
        /// </summary>
        public static void ApplyVisualOperation(Condition condition, VisualOpData data)
        {
            var s = ConditionOnSmartSelection(condition);
            ApplySmartSelection(s, data, true);
        }

        public static void ApplySmartSelection(SceneBuilder.SmartSelection smartSelection, VisualOpData data, bool preserveCurrentSelection)
        {
            List<VisualOperation> list = new List<VisualOperation>()
            {
                VisualOperation.SafeCreate(smartSelection, data)
            };

            // The single operation is handed to the appearance profiler through its UI-blocking
            // entry point.
            AppearanceProfilerController.Instance.AddVisualOperations_WithBlockerUI(list, preserveCurrentSelection);
        }

        private static SceneBuilder.SmartSelection ConditionOnSmartSelection(Condition condition)
        {
            return new SceneBuilder.SmartSelection(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>() { condition });
        }
    }
}
