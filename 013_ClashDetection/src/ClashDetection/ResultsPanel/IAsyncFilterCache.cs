/*
 * Caches per-clash match results for the async search filters. Each cache remembers the condition
 * it was built for and a map from clash GUID to match kind. A filter compares its current
 * condition through IsForSameData and rebuilds only on a mismatch. AsyncFiltersCache bundles one
 * cache per condition type, so a single instance can be handed to FiltersCore.ProcessFilter.
 */
using System;
using System.Collections.Generic;


namespace ClashDetection.ResultsPanel
{
	public interface IAsyncFilterCache<T> 
	{
		IReadOnlyDictionary<Guid, ClashResultEntitiesMatch> Matches { get; }
		bool IsForSameData(T key);

		void SetKey(T key);
		void SetMatch(Guid clashDataGuid, ClashResultEntitiesMatch match);
		void Reset();
	}

	public abstract class BaseAsyncFilterCache<T> : IAsyncFilterCache<T>
	{
		private Dictionary<Guid, ClashResultEntitiesMatch> matches
			= new Dictionary<Guid, ClashResultEntitiesMatch>();

		public IReadOnlyDictionary<Guid, ClashResultEntitiesMatch> Matches => matches;

		protected T key;

		public abstract bool IsForSameData(T key);

		public void SetKey(T key)
		{
			this.key = key;
		}

		public void SetMatch(Guid clashDataGuid, ClashResultEntitiesMatch match)
		{
			// Setting the same GUID again overwrites its earlier result.
			matches[clashDataGuid] = match;
		}

		public void Reset()
		{
			// For the selection and search-set caches, a null key makes a later IsForSameData
			// check against a non-null condition fail, which forces a rebuild.
			key = default(T);
			matches.Clear();
		}
	}

	public class SelectionFilterCache : BaseAsyncFilterCache<ralveto.Project.Props5.Search.SmartSelectionCondition>
	{
		public override bool IsForSameData(ralveto.Project.Props5.Search.SmartSelectionCondition key)
		{
			return this.key == key;
		}
	}
	public class SearchSetFilterCache : BaseAsyncFilterCache<ralveto.Project.Props5.Search.SetCondition>
	{
		public override bool IsForSameData(ralveto.Project.Props5.Search.SetCondition key)
		{
			return this.key == key;
		}
	}

	public class RuleFilterCache : BaseAsyncFilterCache<Evvirel.Clashes.SAdvancedAutomationCondition>
	{
		public override bool IsForSameData(Evvirel.Clashes.SAdvancedAutomationCondition key)
		{
			return this.key.Equals(key);
		}
	}


	public class AsyncFiltersCache
	{
		public IAsyncFilterCache<ralveto.Project.Props5.Search.SmartSelectionCondition> SelectionFilterCache { get; } = new SelectionFilterCache();
		public IAsyncFilterCache<ralveto.Project.Props5.Search.SetCondition> SearchSetFilterCache { get; } = new SearchSetFilterCache();
		public IAsyncFilterCache<Evvirel.Clashes.SAdvancedAutomationCondition> AdvancesAutomationRulesFilterCache { get; } = new RuleFilterCache();

		public void Reset()
		{
			SelectionFilterCache.Reset();
            SearchSetFilterCache.Reset();
		}
	}
}
