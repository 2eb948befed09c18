// New in the build: written from their callers (FillBCFComponetsBySelection and SelectionByBCFComponets, which run one per connection on parallel tasks).
using System.Collections.Concurrent;
using System.Collections.Generic;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
	private partial class TreeModelScene
	{
		/// <summary>
		/// One connection's selected entities as BCF components, added to the shared map.
		/// </summary>
		private static void FillBCFComponetsFromConnection(DBConnection dbc, ConcurrentDictionary<string, bcf.Component> componetsMap)
		{
			dbc?.FillBCFComponetsBySelection(componetsMap);
		}

		/// <summary>
		/// One connection's entities that match the components, added to the shared list under its lock.
		/// </summary>
		private static void CollectEntitiesByBCFComponets(DBConnection dbc, bcf.Component[] componets, List<EntityID> list_entities)
		{
			var entities = dbc?.EntitiesByBCFComponets(componets);
			if (entities == null)
				return;
			lock (list_entities)
			{
				list_entities.AddRange(entities);
			}
		}
	}
}
