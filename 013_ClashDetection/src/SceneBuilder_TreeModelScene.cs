/*
 * Runs a clash test on a background task, builds selections from every entities factory in
 * parallel, forwards per-entity head and link queries to the CAD factory that owns each entity,
 * keeps link presets as serialized snapshots of loaded heads, and rebuilds the scene's level and
 * grid lists. Most per-entity calls find the owner through TryGetFactory and return a neutral
 * value (false, empty string, DateTime.MinValue or 0) when the entity has no EntitiesFactoryCad
 * owner. The parallel collectors start one task per factory, stop adding tasks once
 * userCancelState.request is set, and then block on Task.WaitAll. Every link preset query first
 * calls LinkPreset_CheckCache, so the deserialized cache always matches the preset's stored bytes.
 */
using amazon.lib;
using Evvirel.Clashes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using ralveto;
using static ralveto.Project.Props5;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
	private partial class TreeModelScene : SceneBuilder.ITreeModel, SceneBuilder.ISceneProps, SceneBuilder.IHeads, SceneBuilder.ITreeModelSwitchback
	{
		/// <summary>
		/// Copies the user's rule into a ClashesPairRules, runs the test through
		/// RunClashesTestInBackgroundAsync on a thread-pool task, and then restores the progress
		/// state and tells the scene that the selection changed. Each pair found goes to accum.
		/// </summary>
		public async Task<SceneBuilder.TreeModelResult> RunClashesTestAsync(SceneBuilder.TreeModelCancelToken token, SClashesTestCustomization sCustom, ClashesAPI.ProgressData progress, Func<SceneBuilder.ClashesPair, bool> accum)
		{
			ClashesAPI.RunTestStat runStat = progress.stats;
			// The flag is fixed to false, so num is 0, RequireNumObjects becomes 0, and
			// BestMatchOnly is never ORed into optTestTypeFlags; the rule options pass through
			// unchanged.
			bool ClashesTestAllowMaxDist = false; int num = ClashesTestAllowMaxDist ? 1 : 0;
			bool allowedMaxDist = ClashesTestAllowMaxDist;
			SceneBuilder.ClashesPairRules rule = new SceneBuilder.ClashesPairRules
			{
				IsCollideAsFirstObject = sCustom.Rule.IsCollideAsFirstObject,
				IsCollideInFirstObject = sCustom.Rule.IsCollideInFirstObject,
				Tolerance = new Vector3(sCustom.Rule.Tolerance.x, sCustom.Rule.Tolerance.y, sCustom.Rule.Tolerance.z),
				TestType = sCustom.Rule.TestType,
				optTestTypeFlags = sCustom.Rule.testRuleOptions | (allowedMaxDist ? TestRuleFlags.BestMatchOnly : 0),
				NotCollideInSameModel = sCustom.Rule.NotCollideInSameModel,
				RequireNumObjects = num,
				MaxCollectCloudContacts = 100,
			};
			amazon.lib.Log.Write($"DBG: rule.TestType={rule.TestType}, rule.optTestTypeFlags={rule.optTestTypeFlags}");
			// Validate runs before any scene state is touched, so a rule it rejects fails before
			// request_start or the batch mode guard.
			rule.Validate();
			request_start(token, 0);
			// The guard is created before clashDetectInit and disposed only after the
			// selection-change notification, so the whole test and its visual update happen inside
			// batch mode.
			SceneBuilder.TreeModelScene.BatchModeGuard batchModeGuard = new SceneBuilder.TreeModelScene.BatchModeGuard(this, false);
			SceneBuilder.THIS.clashDetectInit();
			bool progressPushed = false;
			// The lambda sets progressPushed from the background task; it is read only after the
			// await completes, so the main flow sees the final value.
			SceneBuilder.TreeModelResult result = await Task.Run<SceneBuilder.TreeModelResult>(() => RunClashesTestInBackgroundAsync(token, sCustom, rule, progress, runStat, accum, () => progressPushed = true));
			// A step scale is popped only when the background run reported pushing one, which
			// keeps the progress scale stack balanced; if none was pushed, popping here would
			// remove a level owned by the caller.
			if (progressPushed)
			{
				progress.clashing.PopStepScale();
			}
			// Raises a visual-state change with only Selection set, so the view refreshes the
			// selection from the clash results.
			SceneBuilder.THIS.sendChangedVisualState(new SceneBuilder.ChangedVisualState
			{
				Selection = true
			});
			batchModeGuard.Dispose();
			return result;
		}

		public SceneBuilder.IEnvBCFImpl CreateEnvBCFImpl(ProgressAsyncInterface progress)
		{
			// Each call returns a new EnvBCFImpl bound to this scene and the given progress
			// interface; instances share no state between calls.
			return new SceneBuilder.TreeModelScene.EnvBCFImpl(this, progress);
		}

		/// <summary>
		/// Fills componetsMap with one task per factory whose connection has a non-zero selected
		/// count. The map is concurrent because those tasks write to it at the same time.
		/// </summary>
		private SceneBuilder.TreeModelResult FillBCFComponetsBySelection(ConcurrentDictionary<string, bcf.Component> componetsMap)
		{
			Action<object> handle = obj => FillBCFComponetsFromConnection(obj as DBConnection, componetsMap);
			List<Task> tasks = new List<Task>();
			foreach (IEntitiesFactory entitiesFactory in entitiesFactories)
			{
				if (userCancelState.request)
				{
					break;
				}
				DBConnection dbc = null;
				// A CAD factory is reached through its cad.dbc connection and a bare DBConnection
				// factory is used directly; factories of any other type are skipped.
				if (entitiesFactory is SceneBuilder.EntitiesFactoryCad)
				{
					dbc = (entitiesFactory as SceneBuilder.EntitiesFactoryCad).cad.dbc;
				}
				else if (entitiesFactory is DBConnection)
				{
					dbc = entitiesFactory as DBConnection;
				}
				if (dbc != null && dbc.IsSelectedStates.CachedCountSetted > 0)
				{
					tasks.Add(Task.Factory.StartNew(handle, dbc));
				}
			}
			// If cancellation is already requested, the method does not wait and returns
			// UserCancel at once, even for tasks that were already started.
			if (!userCancelState.request)
			{
				Task.WaitAll(tasks.ToArray());
			}
			if (!userCancelState.request)
			{
				return SceneBuilder.TreeModelResult.OK;
			}
			return SceneBuilder.TreeModelResult.UserCancel;
		}

		/// <summary>
		/// Gathers the entities matching the given BCF components from every connection, unlike the
		/// fill above, which only visits connections that have a selection. Returns null rather
		/// than an empty selection when nothing matches, so callers must check for null.
		/// </summary>
		private SceneBuilder.SmartSelection SelectionByBCFComponets(bcf.Component[] componets)
		{
			List<EntityID> list_entities = new List<EntityID>();
			Action<object> handle = obj => CollectEntitiesByBCFComponets(obj as DBConnection, componets, list_entities);
			List<Task> tasks = new List<Task>();
			foreach (IEntitiesFactory entitiesFactory in entitiesFactories)
			{
				if (userCancelState.request)
				{
					break;
				}
				DBConnection dbc = null;
				if (entitiesFactory is SceneBuilder.EntitiesFactoryCad)
				{
					dbc = (entitiesFactory as SceneBuilder.EntitiesFactoryCad).cad.dbc;
				}
				else if (entitiesFactory is DBConnection)
				{
					dbc = entitiesFactory as DBConnection;
				}
				if (dbc != null)
				{
					tasks.Add(Task.Factory.StartNew(handle, dbc));
				}
			}
			Task.WaitAll(tasks.ToArray());
			if (list_entities.Count == 0)
			{
				return null;
			}
			// Entities are selected in the order the tasks added them, which depends on how the
			// tasks were scheduled.
			SceneBuilder.SmartSelectionRW selection = new SceneBuilder.SmartSelectionRW();
			foreach (EntityID entityId in list_entities)
			{
				selection.Select(entityId);
			}
			return selection;
		}

		/// <summary>
		/// Collects a render object for every object whose entity is selected, either directly or
		/// through an ancestor in the hierarchy. Only factories that are themselves DBConnection
		/// are visited; CAD factories are not unwrapped here as they are in the two methods above.
		/// </summary>
		private List<SceneBuilder.Obj> ObjectsBySelected()
		{
			List<SceneBuilder.Obj> lst = new List<SceneBuilder.Obj>();
			Action<object> handle = delegate (object obj)
			{
				DBConnection dbc = obj as DBConnection;
				if (userCancelState.request)
				{
					return;
				}
				// A connection with no selected entities cannot add anything, so the hierarchy
				// pass is skipped for it.
				if (dbc.IsSelectedStates.CachedCountSetted == 0)
				{
					return;
				}
				// IsAnyParentSelected is cleared while the hierarchy states are rebuilt and then
				// restored, so the rebuild sees only this connection's own selection and the flag
				// keeps its value for other code.
				bool isAnyParentSelected = dbc.IsAnyParentSelected;
				dbc.IsAnyParentSelected = false;
				dbc.MakeSelectedStatesInHierarchy();
				dbc.IsAnyParentSelected = isAnyParentSelected;
				ArrayStates isSelectedStatesInHierarchy = dbc.IsSelectedStatesInHierarchy;
				SceneBuilder.InstanceCadPartRegular instanceCadPartRegular = dbc.ownerObject as SceneBuilder.InstanceCadPartRegular;
				int count = dbc.objectToEntityMap.Length;
				for (int i = 0; i < count; i++)
				{
					// objectToEntityMap turns an object index i into an entity index. The
					// selection test uses the entity index, but the ObjID is built from the object
					// index i together with the owning part's index.
					int entityIndex = dbc.objectToEntityMap[i];
					if (isSelectedStatesInHierarchy.IsSet(entityIndex))
					{
						SceneBuilder.ObjRender objRender = new SceneBuilder.ObjRender(new SceneBuilder.ObjID(instanceCadPartRegular.index, i));
						// Several connection tasks append to the same list, so each Add is
						// serialized with a lock.
						lock (lst)
						{
							lst.Add(objRender);
						}
					}
				}
			};
			List<Task> tasks = new List<Task>();
			foreach (IEntitiesFactory entitiesFactory in entitiesFactories)
			{
				if (userCancelState.request)
				{
					break;
				}
				DBConnection dbc = entitiesFactory as DBConnection;
				if (dbc != null)
				{
					tasks.Add(Task.Factory.StartNew(handle, dbc));
				}
			}
			Task.WaitAll(tasks.ToArray());
			return lst;
		}

		/// <summary>
		/// Returns NotFound when the entity has no CAD factory. The alias-changed notification is
		/// sent only when the factory reports success, so failed renames raise no event.
		/// </summary>
		public ResultInfo HeadSetAliasEvvirelName(EntityID entity, string alias)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return new ResultInfo(Result.NotFound, (string)null, (Exception)null);
			}
			ResultInfo result = factory.HeadSetAliasEvvirelName(entity, alias);
			if (result.IsOk)
			{
				SceneBuilder.THIS.sendChangedAliasEvvirelName();
			}
			return result;
		}

		public string HeadOriginEvvirelName(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return string.Empty;
			}
			return factory.HeadOriginEvvirelName(entity);
		}

		public DateTime HeadLastExpotred(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return DateTime.MinValue;
			}
			return factory.HeadLastExpotred(entity);
		}

		public string HeadLastExpotredBy(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return string.Empty;
			}
			return factory.HeadLastExpotredBy(entity);
		}

		public DateTime HeadLastSynced(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return DateTime.MinValue;
			}
			return factory.HeadLastSynced(entity);
		}

		public string HeadLastSyncedBy(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return string.Empty;
			}
			return factory.HeadLastSyncedBy(entity);
		}

		public long HeadFilesSize(EntityID entity)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad;
			if (factory == null)
			{
				return 0L;
			}
			return factory.HeadFilesSize(entity);
		}

		/// <summary>
		/// An entity counts as a head exactly when its owning factory is an EntitiesFactoryCad; no
		/// other check is made.
		/// </summary>
		public bool IsHead(EntityID entityID)
		{
			return TryGetFactory(entityID) is SceneBuilder.EntitiesFactoryCad;
		}

		public bool IsTopHead(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsTopHead(entityID);
		}

		public bool IsLowestHead(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsLowestHead(entityID);
		}

		public bool IsHeadLoaded(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsHeadLoaded(entityID);
		}

		public void SetHeadLoaded(EntityID entityID, bool value)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			if (factory != null)
			{
				factory.SetHeadLoaded(entityID, value);
			}
		}

		public bool IsAllChildrenHeadsLoaded(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsAllChildrenHeadsLoaded(entityID);
		}

		/// <summary>
		/// Returns true only if every factory reports all of its heads loaded. With no factories,
		/// the loop does not run and the result is true.
		/// </summary>
		public bool IsAllHeadsLoaded()
		{
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				if (!factory.IsAllHeadsLoaded())
				{
					return false;
				}
			}
			return true;
		}

		public bool IsHeadVisible(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsHeadVisible(entityID);
		}

		/// <summary>
		/// The Saved_ methods answer from savedHeadsLoadedStorage, the stored snapshot, not from
		/// the live factory state that the methods above query.
		/// </summary>
		public bool Saved_IsAllHeadsLoaded()
		{
			return savedHeadsLoadedStorage.IsAllHeadsLoaded();
		}

		public bool Saved_IsAllChildrenHeadsLoaded(EntityID entityId)
		{
			return savedHeadsLoadedStorage.IsAllChildrenHeadsLoaded(entityId);
		}

		public bool Saved_IsHeadLoaded(EntityID entityId)
		{
			return savedHeadsLoadedStorage.IsHeadLoaded(entityId);
		}

		public void Saved_UpdateHeadsLoadedFromHeadsIsSelected(bool save_to_project = true)
		{
			savedHeadsLoadedStorage.UpdateHeadsLoadedFromHeadsIsSelected(save_to_project);
		}

		public void ClearSelectedHeads()
		{
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				factory.ClearSelectedHeads();
			}
		}

		public void SetSelectedHeads()
		{
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				factory.SetSelectedHeads();
			}
		}

		public void SetIsSelectedHead(EntityID entityID, bool value)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			if (factory != null)
			{
				factory.SetIsSelectedHead(entityID, value);
			}
		}

		public bool GetIsSelectedHead(EntityID entityID)
		{
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityID) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.GetIsSelectedHead(entityID);
		}

		/// <summary>
		/// Like IsAllHeadsLoaded, this stops at the first factory that reports false and returns
		/// true when there are no factories.
		/// </summary>
		public bool IsAllHeadsIsSelected()
		{
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				if (!factory.IsAllHeadsIsSelected())
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Creates three new lists and lets each factory append to them in order, so the results
		/// are merged across all factories and any earlier contents of the out arguments are
		/// discarded.
		/// </summary>
		public void GetUnloadLoadHeads(out List<EntityID> unload, out List<EntityID> load, out List<EntityID> all)
		{
			unload = new List<EntityID>();
			load = new List<EntityID>();
			all = new List<EntityID>();
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				factory.GetUnloadLoadHeads(unload, load, all);
			}
		}

		public bool IsEnableHeadRemove(EntityID entity)
		{
			return (TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad)?.IsEnableHeadRemove(entity) ?? false;
		}

		/// <summary>
		/// Removal is all or nothing: if any entity in the list cannot be removed, the method
		/// returns before removing anything. An empty list removes nothing.
		/// </summary>
		public void RemoveHeads(List<EntityID> entities)
		{
			foreach (EntityID entity in entities)
			{
				if (!IsEnableHeadRemove(entity))
				{
					return;
				}
			}
			foreach (EntityID entity in entities)
			{
				(TryGetFactory(entity) as SceneBuilder.EntitiesFactoryCad)?.RemoveHead(entity);
			}
		}

		/// <summary>
		/// Copies the bytes of the current saved snapshot without filling Cache;
		/// LinkPreset_CheckCache rebuilds the cache the first time the preset is queried. If no
		/// snapshot exists, storage is left unset.
		/// </summary>
		public LinkPreset LinkPreset_CreateFromCurrent(string name)
		{
			SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage storage = savedHeadsLoadedStorage;
			LinkPreset linkPreset = new LinkPreset(name);
			if (storage.savedHeadsLoaded != null)
			{
				linkPreset.storage = SavedHeadsLoaded.SerializeToBytes(storage.savedHeadsLoaded);
			}
			return linkPreset;
		}

		/// <summary>
		/// Builds a fresh snapshot from the heads currently selected, with save_to_project set to
		/// false so the project's own saved state is left alone. It stores the hash of the
		/// serialized bytes next to the cache so that LinkPreset_CheckCache can tell the cache is
		/// still valid.
		/// </summary>
		public LinkPreset LinkPreset_Create(string name)
		{
			SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage storage = new SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage();
			storage.UpdateHeadsLoadedFromHeadsIsSelected(false);
			LinkPreset linkPreset = new LinkPreset(name);
			linkPreset.storage = SavedHeadsLoaded.SerializeToBytes(storage.savedHeadsLoaded);
			storage.storage_hash = Hash.Long(linkPreset.storage, 0UL);
			linkPreset.Cache = storage;
			return linkPreset;
		}

		/// <summary>
		/// Same as LinkPreset_Create, but it overwrites the bytes and cache of an existing preset
		/// in place.
		/// </summary>
		public void LinkPreset_Update(LinkPreset linkPreset)
		{
			SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage storage = new SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage();
			storage.UpdateHeadsLoadedFromHeadsIsSelected(false);
			linkPreset.storage = SavedHeadsLoaded.SerializeToBytes(storage.savedHeadsLoaded);
			storage.storage_hash = Hash.Long(linkPreset.storage, 0UL);
			linkPreset.Cache = storage;
		}

		/// <summary>
		/// Keeps Cache in step with storage. Null bytes clear the cache. When the stored hash
		/// differs from the hash of the current bytes, the old cache is dropped. A missing cache is
		/// rebuilt by deserializing the bytes. For example, if a preset's bytes were replaced
		/// elsewhere, the hashes no longer match and the next query deserializes the new bytes.
		/// </summary>
		private void LinkPreset_CheckCache(LinkPreset linkPreset)
		{
			if (linkPreset.storage == null)
			{
				linkPreset.Cache = null;
				return;
			}
			ulong hash = Hash.Long(linkPreset.storage, 0UL);
			if (linkPreset.Cache != null && (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage).storage_hash != hash)
			{
				linkPreset.Cache = null;
			}
			if (linkPreset.Cache == null)
			{
				SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage storage = new SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage();
				storage.Init(SavedHeadsLoaded.Deserialize(linkPreset.storage));
				storage.storage_hash = hash;
				linkPreset.Cache = storage;
			}
		}

		public bool LinkPreset_IsAllHeadsLoaded(LinkPreset linkPreset)
		{
			LinkPreset_CheckCache(linkPreset);
			// With no stored bytes, Cache is null and the query returns false.
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsAllHeadsLoaded() ?? false;
		}

		public bool LinkPreset_IsAllChildrenHeadsLoaded(LinkPreset linkPreset, EntityID entityId)
		{
			LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsAllChildrenHeadsLoaded(entityId) ?? false;
		}

		public bool LinkPreset_IsHeadLoaded(LinkPreset linkPreset, EntityID entityId)
		{
			LinkPreset_CheckCache(linkPreset);
			return (linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.IsHeadLoaded(entityId) ?? false;
		}

		/// <summary>
		/// Returns a new empty list, never null, when the preset has no stored snapshot.
		/// </summary>
		public List<EntityID> LinkPreset_GetHeadLoaded(LinkPreset linkPreset)
		{
			LinkPreset_CheckCache(linkPreset);
			SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage storage = linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage;
			if (storage != null)
			{
				return storage.GetHeadsLoaded();
			}
			return new List<EntityID>();
		}

		/// <summary>
		/// A null preset clears the project's saved heads. A preset without bytes also passes null,
		/// because its cache stays null.
		/// </summary>
		public void LinkPreset_SetAsSavedHeadsLoaded(LinkPreset linkPreset)
		{
			if (linkPreset != null)
			{
				LinkPreset_CheckCache(linkPreset);
				SceneBuilder.THIS.project.SetSavedHeadsLoaded((linkPreset.Cache as SceneBuilder.TreeModelScene.SavedHeadsLoadedStorage)?.savedHeadsLoaded);
				return;
			}
			SceneBuilder.THIS.project.SetSavedHeadsLoaded(null);
		}

		internal bool IsLevelGridCollectionPresented(EntityID entityId)
		{
			if (entityId.IsEmpty)
			{
				return false;
			}
			SceneBuilder.EntitiesFactoryCad factory = TryGetFactory(entityId) as SceneBuilder.EntitiesFactoryCad;
			return factory != null && factory.IsLevelGridCollectionPresented(entityId);
		}

		/// <summary>
		/// Rebuilds the levels, grids and their per-link maps from scratch. All four collections
		/// are cleared first, and only loaded links that report a level/grid collection add
		/// entries. Always returns true.
		/// </summary>
		internal bool UpdateLevelsAndGrids()
		{
			SceneBuilder.THIS.levels.Clear();
			SceneBuilder.THIS.linkToLevelsMap.Clear();
			SceneBuilder.THIS.grids.Clear();
			SceneBuilder.THIS.linkToGridsMap.Clear();
			foreach (EntityID link in GetAllLinks(true))
			{
				if (IsLevelGridCollectionPresented(link))
				{
					List<LevelDef> levelDefs;
					List<GridDef> gridDefs;
					(TryGetFactory(link) as SceneBuilder.EntitiesFactoryCad).FillLevelsAndGrids(link, out levelDefs, out gridDefs);
					// Levels and grids are checked for null separately, so a link can add levels
					// without grids or grids without levels.
					if (levelDefs != null)
					{
						List<SceneBuilder.LevelMem> levels = new List<SceneBuilder.LevelMem>(levelDefs.Count);
						foreach (LevelDef levelDef in levelDefs)
						{
							levels.Add(new SceneBuilder.LevelMem(link, levelDef));
						}
						SceneBuilder.THIS.levels.AddRange(levels);
						SceneBuilder.THIS.linkToLevelsMap.Add(link, levels);
					}
					if (gridDefs != null)
					{
						List<SceneBuilder.GridMem> grids = new List<SceneBuilder.GridMem>(gridDefs.Count);
						foreach (GridDef gridDef in gridDefs)
						{
							grids.Add(new SceneBuilder.GridMem(link, gridDef));
						}
						SceneBuilder.THIS.grids.AddRange(grids);
						SceneBuilder.THIS.linkToGridsMap.Add(link, grids);
					}
				}
			}
			// Binding runs after the lists are rebuilt, so each factory binds against the new
			// levels and grids.
			UpdateBindLevelsAndGrids();
			return true;
		}

		public void UpdateBindLevelsAndGrids()
		{
			// With no levels and no grids, there is nothing to bind and the factories are not
			// visited.
			if (SceneBuilder.THIS.levels.Count == 0 && SceneBuilder.THIS.grids.Count == 0)
			{
				return;
			}
			foreach (SceneBuilder.EntitiesFactoryCad factory in items)
			{
				factory.UpdateBindLevelsAndGrids();
			}
		}

		public bool IsLink(EntityID id)
		{
			return (TryGetFactory(id) as SceneBuilder.EntitiesFactoryCad)?.IsLink(id) ?? false;
		}

		public bool IsLinkLoaded(EntityID id)
		{
			return (TryGetFactory(id) as SceneBuilder.EntitiesFactoryCad)?.IsLinkLoaded(id) ?? false;
		}

		public List<EntityID> GetAllLinks(bool? loaded)
		{
			// Concatenates each factory's links in factory order; the loaded filter is passed
			// through unchanged to each factory.
			return items.SelectMany(x => x.GetAllLinks(loaded)).ToList();
		}

		public SceneBuilder.InstanceCadPart GetInstanceCadPart(EntityID entityId)
		{
			// Looks the part up by the entity's IdInFactory and returns null when the entity has
			// no CAD factory.
			return (TryGetFactory(entityId) as SceneBuilder.EntitiesFactoryCad)?.GetInstanceCadPart(entityId.IdInFactory);
		}

		/// <summary>
		/// Picks the set of collections that matches the spatial type and passes it to the shared
		/// implementation. Any value other than Areas or Spaces, including an unknown one, uses the
		/// room collections.
		/// </summary>
		private Task<ResultInfo> FillRoomOrAreaDataWith(SceneBuilder.TreeModelScene.SpatialType type, List<EntityID> entityIds)
		{
			switch (type)
			{
				case SceneBuilder.TreeModelScene.SpatialType.Areas:
					return FillRoomOrAreaDataWithImpl(type, entityIds, SceneBuilder.THIS.areas, SceneBuilder.THIS.linkToAreasMap, SceneBuilder.THIS.levelToAreasMap, SceneBuilder.THIS.objToEntityAreaMap, SceneBuilder.THIS.entityToAreaMap);
				case SceneBuilder.TreeModelScene.SpatialType.Spaces:
					return FillRoomOrAreaDataWithImpl(type, entityIds, SceneBuilder.THIS.spaces, SceneBuilder.THIS.linkToSpacesMap, SceneBuilder.THIS.levelToSpacesMap, SceneBuilder.THIS.objToEntitySpaceMap, SceneBuilder.THIS.entityToSpaceMap);
				case SceneBuilder.TreeModelScene.SpatialType.Rooms:
				default:
					return FillRoomOrAreaDataWithImpl(type, entityIds, SceneBuilder.THIS.rooms, SceneBuilder.THIS.linkToRoomsMap, SceneBuilder.THIS.levelToRoomsMap, SceneBuilder.THIS.objToEntityRoomMap, SceneBuilder.THIS.entityToRoomMap);
			}
		}
	}
}
