/*
 * Base class for filters that keep clashes whose objects fall inside a search condition of type T.
 * Matching is costly, so ProcessFilter rebuilds the per-condition cache only when its key differs
 * from the current Selection. A rebuild temporarily selects the condition in the scene tree. It
 * then records, for every clash GUID, whether one, both or neither clashing side lies in the
 * selected hierarchy, and restores the previous tree selection. Filtering then reads only the
 * cache and applies the Match and Scope settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using UnityEngine;


namespace ClashDetection.ResultsPanel
{
	public abstract class BaseSearchConditionCoreFilter<T> : IAsyncCoreFilter, IScopedCoreFilter where T : class, Condition
	{
		private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
		private const ClashResultEntitiesMatch defaultMatch = ClashResultEntitiesMatch.AnyObject;

		protected static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

		public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;
		public ClashResultEntitiesMatch Match { get; private set; } = ClashResultEntitiesMatch.AnyObject;
		public bool IsDefaultState => Selection == null;
		public T Selection { get; protected set; }

		/// <summary>
		/// A subclass can override this to refuse building a cache for a selection it cannot
		/// evaluate; the cache is then left empty, so every clash is hidden.
		/// </summary>
		protected virtual bool IsValidSelection => true;

		public async Task ProcessFilter(CancellationToken cancelToken, List<ClashBase> clashDatas, AsyncFiltersCache cache)
		{
			var subCache = GetSubCache(cache);
			if (!subCache.IsForSameData(Selection))
			{
				await BuildCache(cancelToken, clashDatas, subCache);
			}
			ProcessFilterOnCache(clashDatas, subCache);
		}

		public void SetScope(ClashResultFilterScope scope) => Scope = scope;
		public void SetMatch(ClashResultEntitiesMatch match) => Match = match;

		public virtual bool ClearSelection()
		{
			bool result = !IsDefaultState;
			Selection = null;
			return result;
		}

		public bool Reset()
		{
			bool result = ClearSelection() ||
			 Scope != defaultScope ||
			 Match != defaultMatch;

			Scope = defaultScope;
			Match = defaultMatch;
			return result;
		}

		protected abstract IAsyncFilterCache<T> GetSubCache(AsyncFiltersCache cache);

		private async Task BuildCache(CancellationToken cancelToken, List<ClashBase> clashDatas, IAsyncFilterCache<T> cache)
		{
			// The cache is cleared before any early return, so a build that is cancelled or fails
			// leaves no matches from a previous selection.
			cache.Reset();
			if (cancelToken.IsCancellationRequested)
				return;

			if (treeModel == null)
			{
				Debug.LogError("Cannot build cache for search condition filter - tree model null");
				return;
			}
			if (IsValidSelection)
			{
				// Tree selection is shared state: it is replaced by the condition so that
				// GetIsSelectedInHierarchy answers for it, and the user's selection is captured
				// first so it can be put back.
				var ogSelection = treeModel.GetCurrentSelection();
				await treeModel.SetIsSelectedAsync(Selection);

				cache.SetKey(Selection);
				var bufferA = new List<EntityID>();
				var bufferB = new List<EntityID>();
				foreach (var clashData in clashDatas)
				{
					if (clashData is IClashGroupData group)
					{
						// Groups get no cache entry of their own; each child gets one, and the
						// group's visibility is derived from its children later.
						foreach (ClashDetectionDataWrapper subclash in group.Children)
						{
							var match = GetMatchByCurrentSelection(subclash, bufferA, bufferB);
							cache.SetMatch(subclash.GUID, match);
						}
					}
					else if (clashData is ClashDetectionDataWrapper clash)
					{
						var match = GetMatchByCurrentSelection(clash, bufferA, bufferB);
						cache.SetMatch(clash.GUID, match);
					}
					else
						Debug.LogErrorFormat("Cannot build cache for search condition filter - weird clash data {0}", clashData.Name);
				}

				if (cancelToken.IsCancellationRequested)
					return;

				await treeModel.SetIsSelectedAsync(ogSelection);
			}
			else
				Debug.LogWarning("Cannot build cache for search condition filter - selection is not valid");
		}

		private ClashResultEntitiesMatch GetMatchByCurrentSelection(
									ClashDetectionDataWrapper clashData,
									List<EntityID> bufferA, List<EntityID> bufferB)
		{
			bufferA.Clear(); bufferB.Clear();
			// The false and true arguments fill the two clashing sides; each side counts as
			// selected when any of its entities is selected in the hierarchy.
			clashData.GetClashingItem(false, bufferA);
			clashData.GetClashingItem(true, bufferB);

			bool isSelectedInHierarchyA = bufferA.Exists(treeModel.GetIsSelectedInHierarchy);
			bool isSelectedInHierarchyB = bufferB.Exists(treeModel.GetIsSelectedInHierarchy);

			// For example, side A selected and side B not yields AnyObject, both selected yields
			// BothObjects, and neither yields None.
			return isSelectedInHierarchyA && isSelectedInHierarchyB ? ClashResultEntitiesMatch.BothObjects :
				  isSelectedInHierarchyA || isSelectedInHierarchyB ? ClashResultEntitiesMatch.AnyObject :
				  ClashResultEntitiesMatch.None;
		}

		private void ProcessFilterOnCache(List<ClashBase> clashDatas, IAsyncFilterCache<T> cache)
		{
			// Under Subclashes scope each non-matching child is hidden individually; under any
			// other scope the children stay visible as long as the group has at least one matching
			// child.
			bool checkBothSubclashes = Scope == ClashResultFilterScope.Subclashes;
			foreach (var clashData in clashDatas)
			{
				if (clashData is IClashGroupData group)
				{
					bool shouldShowGroup = false;
					foreach (var subclash in group.Children)
					{
						bool matchesSubclashFilter = CheckIndividualClashMatchesFilterOnCache(subclash, cache);
						shouldShowGroup |= matchesSubclashFilter;

						if (!matchesSubclashFilter && checkBothSubclashes)
							subclash.SetIsFiltered(true);
					}
					// A group is hidden only when none of its children match.
					if (!shouldShowGroup)
						group.SetIsFiltered(true);
				}
				else if (clashData is ClashDetectionDataWrapper)
				{
					if (!CheckIndividualClashMatchesFilterOnCache(clashData, cache))
						clashData.SetIsFiltered(true);
				}
				else
					Debug.LogErrorFormat("Cannot process search condition filter on cache - weird clash data {0}", clashData.Name);
			}
		}

		private bool CheckIndividualClashMatchesFilterOnCache(IClashData clashData, IAsyncFilterCache<T> cache)
		{
			bool shouldShow = false;
			if (cache.Matches.TryGetValue(clashData.GUID, out var matchType))
			{
				// BothObjects requires both sides, AnyObject accepts one or both, and None
				// requires neither; a GUID absent from the cache counts as not matching.
				shouldShow =
					Match == ClashResultEntitiesMatch.BothObjects ? matchType == ClashResultEntitiesMatch.BothObjects :
					Match == ClashResultEntitiesMatch.AnyObject ? matchType == ClashResultEntitiesMatch.AnyObject || matchType == ClashResultEntitiesMatch.BothObjects :
                    Match == ClashResultEntitiesMatch.None && matchType == ClashResultEntitiesMatch.None;
			}

			return shouldShow;
		}
	}
}
