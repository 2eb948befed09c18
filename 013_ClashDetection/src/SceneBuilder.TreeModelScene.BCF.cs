// New in the build: written from their callers (FillBCFComponetsBySelection, SelectionByBCFComponets and BcfEntitiesByComponetsAsync, which run one per connection on parallel tasks).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// The BCF components that one entity stands for (BcfEntitiesByComponetsAsync's values).
	/// </summary>
	public sealed class Bcf_Components
	{
		public readonly List<bcf.Component> Items = new List<bcf.Component>();

		public static Bcf_Components New(bcf.Component component)
		{
			var result = new Bcf_Components();
			result.Items.Add(component);
			return result;
		}
	}

	private partial class TreeModelScene
	{
		/// <summary>
		/// Starts the action on its own task for each connection of the tree model (a CAD factory's
		/// connection or the factory itself), until a cancel is requested.
		/// </summary>
		private Task[] StartForEachConnection(Action<object> handle)
		{
			var tasks = new List<Task>();
			foreach (IEntitiesFactory entitiesFactory in entitiesFactories)
			{
				if (userCancelState.request)
					break;
				var dbc = (entitiesFactory as SceneBuilder.EntitiesFactoryCad)?.cad.dbc ?? entitiesFactory as DBConnection;
				if (dbc != null)
					tasks.Add(Task.Factory.StartNew(handle, dbc));
			}
			return tasks.ToArray();
		}

		private Task ForEachConnectionAsync(Action<object> handle)
		{
			return Task.WhenAll(StartForEachConnection(handle));
		}

		private void ForEachConnectionWait(Action<object> handle)
		{
			Task.WaitAll(StartForEachConnection(handle));
		}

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
