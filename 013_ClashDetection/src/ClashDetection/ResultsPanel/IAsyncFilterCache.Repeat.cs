/*
 * Keyed cache of clash match results: SetKey and IsForSameData tie it to one selection, and
 * Matches maps each clash GUID to its ClashResultEntitiesMatch.
 */
using System.Collections.Generic;
using System;

namespace ClashDetection.ResultsPanel
{
	public interface IAsyncFilterCache<T>
	{
		bool					IsForSameData				( T selection );
		void					Reset						( );
		void					SetKey						( T selection );

		void					SetMatch					( Guid clashDataGuid, ClashResultEntitiesMatch match );

		IReadOnlyDictionary<Guid, ClashResultEntitiesMatch> Matches { get; }
	}
}
