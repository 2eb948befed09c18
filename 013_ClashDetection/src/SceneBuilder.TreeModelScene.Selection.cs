/*
 * Maintains the scene's tree model: it collects rooms, areas and spaces into lookup tables,
 * answers tree and naming queries by routing each EntityID to the factory at its FactoryId, and
 * tracks selection and post-selection across all factories. A busy flag and busy_count implement
 * one running request at a time. request_start and request_end bracket each request, Wait polls
 * until it ends, and RequestCancel interrupts it. Most public selection members call Wait first,
 * so they block while a request runs. Selection counts are cached and rebuilt only after a flag
 * marks the cache invalid.
 */
using System;
using System.Collections.Generic;
using ralveto.db;
using amazon.lib;
using static ralveto.Project.Props5;
using vim;
using System.Threading.Tasks;
using System.Linq;

public sealed partial class SceneBuilder
{
	partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
	{
		/// <summary>
		/// Rebuilds all five output collections from entityIds, so any earlier contents are lost
		/// even if the method fails. Names and layer values are fetched in bulk first. Then each
		/// entity is either turned into a RoomData or counted under one RoomDataErrorCode, and the
		/// survivors are indexed by factory parent, by level, by entity and by object.
		/// </summary>
		async Task<ResultInfo> FillRoomOrAreaDataWithImpl(SpatialType type
			, List<EntityID> entityIds
			, List<RoomData> targets
			, Dictionary<EntityID, IReadOnlyList<RoomData>> linkToTargetsMap
			, Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToTargetsMap
			, Dictionary<ObjID, EntityID> objToEntityTargetMap
			, Dictionary<EntityID, RoomData> entityToTargetMap
			)
		{
			targets.Clear();
			linkToTargetsMap.Clear();
			levelToTargetsMap.Clear();
			objToEntityTargetMap.Clear();
			entityToTargetMap.Clear();

			// If this fetch fails, the method returns at once and the outputs stay cleared rather
			// than half filled.
			var (res, nameMap) = await AttribValuesAsync(entityIds, EntityAttributes.EvvirelNameAttrib, true, 0, false, "Rooms",
				item =>
					(item.Props != null && item.Props.Count > 0) ? item.Props[0]?.Value.String : "name not found"
				);
			if (!res.IsOk)
				return res;

			var (res2, levelIdMap) = await AttribValuesAsync(entityIds, EntityAttributes.NwLayerAttrib, false, AttribBase.FlagsEnum.Flag | AttribBase.FlagsEnum.Int, false, "Rooms",
				item =>
					(item.Props != null && item.Props.Count > 0 && item.Props[0] != null && item.Props[0].Value.String != null)
					? item.Props[0]?.Value.String
					: "layer not found"
				);
			if (!res2.IsOk)
				return res2;

			// errorCodes has one counter per enum value, indexed by the enum's integer value, so
			// the log loop below can report how many entities failed each check.
			var errCodes = (RoomDataErrorCode[])Enum.GetValues(typeof(RoomDataErrorCode));
			var errorCodes = new Int32[errCodes.Length];

			// Select is lazy. The lambda runs only when the foreach below enumerates rooms, so the
			// error counters are filled before they are logged.
			var rooms = entityIds.Select(
				(entityID) => 
				{
					// Each check increments its own counter and drops the entity, so one entity is
					// counted under at most one error code.
					if (entityID.IsEmpty)
					{
						errorCodes[(int)RoomDataErrorCode.EmptyEntityID]++;
						return null;
					}
					DBConnection dbc = (TryGetFactory(entityID) as DBConnection);
					if (dbc == null)
					{
						errorCodes[(int)RoomDataErrorCode.DBConnectionIsNull]++;
						return null;
					}
					// The owner must be an InstanceCadPartRegular with AccessibleDraw true;
					// otherwise the entity is dropped as not reachable.
					InstanceCadPartRegular ins = (dbc.ownerObject as InstanceCadPartRegular);
					if (ins == null || !ins.AccessibleDraw)
					{ // we want use OnDraw for Rects
						errorCodes[(int)RoomDataErrorCode.InstanceCadPartRegularIsNotReachable]++;
						return null;
					}

					// The layer value read above and the entity's factory parent together select
					// the level through THIS.levelById.
					var lvl = levelIdMap[entityID];
					var factoryId = dbc.entityFactoryParent;

					var levelToCadMap = THIS.levelById(factoryId, lvl);
					if (levelToCadMap == null)
					{
						errorCodes[(int)RoomDataErrorCode.LevelNotFound]++;
						return null;
					}

					var name = nameMap[entityID];

					// The room number is the last space-separated word of the name: "Office 101"
					// gives "101". A name without spaces gives the whole name.
					var n = string.Empty;
					try {
						var arrName = name.Split(new char[] { ' ' });
						if (arrName != null)
							n = arrName.Last();	
					} catch (Exception) {
						errorCodes[(int)RoomDataErrorCode.RoomNumberError]++;
						return null;
					}
	
					// Entities that own no objects are dropped, so every RoomData keeps at least
					// one ObjID.
					var selectionObjs = dbc.GetAllObjectsEntityId(entityID);
					if ((selectionObjs == null) || selectionObjs.Count == 0)
					{
						errorCodes[(int)RoomDataErrorCode.ObjectsNotFound]++;
						return null;
					}

					// adapt ObjIds to current
					var objs = new List<ObjID>(selectionObjs.Count);
					// Raw object indices are local to the part, so each is paired with the
					// instance's index to form an ObjID for the whole scene.
					for(int i = 0; i < selectionObjs.Count; i++)
					{
						int obj = selectionObjs[i];
						objs.Add(new ObjID(ins.index, obj));
					}

					return new RoomData(entityID, name, levelToCadMap, n, objs);
				}
				).Where((x) => x != null);
			foreach (var roomData in rooms)
			{
				// The factory is looked up again here because RoomData carries only the entity ID.
				// Rooms whose factory is not a DBConnection are left out of every output.
				DBConnection dbc = (TryGetFactory(roomData.EntityId) as DBConnection);
				if (dbc != null)
				{
					targets.Add(roomData);
					var factoryId = dbc.entityFactoryParent;
					IReadOnlyList<RoomData> roomListLink;
					List<RoomData> roomListLinkMutable;
					// Only List<RoomData> values are ever stored in this map, so casting the
					// read-only view back to List is what lets new rooms be appended in place.
					if (linkToTargetsMap.TryGetValue(factoryId, out roomListLink))
					{
						roomListLinkMutable = (List<RoomData>)roomListLink;
						roomListLinkMutable.Add(roomData);
					}	
					else
					{
						roomListLinkMutable = new List<RoomData>();
						roomListLinkMutable.Add(roomData);
						linkToTargetsMap.Add(factoryId, roomListLinkMutable);	
					}

					// The same append-or-create grouping as above, this time keyed by the room's
					// level.
					var levelMem = roomData.LevelMem;
					roomListLink = null;
					roomListLinkMutable = null;
					if (levelToTargetsMap.TryGetValue(levelMem, out roomListLink))
					{
						roomListLinkMutable = (List<RoomData>)roomListLink;
						roomListLinkMutable.Add(roomData);
					}
					else
					{
						roomListLinkMutable = new List<RoomData>();
						roomListLinkMutable.Add(roomData);
						levelToTargetsMap.Add(levelMem, roomListLinkMutable);
					}

				}
			}

			foreach (var code in errCodes)
			{
				var er = errorCodes[(int)code];
				if ( er > 0 )
				{
					Log.Write($"{type.ToString()}: {er} objects got error {code.ToString()}");
				}
			}

			// entityIds must not repeat an entity, because Dictionary.Add throws on a repeated
			// key. For objects, the ContainsKey check means the first room that claims an ObjID
			// keeps it.
			foreach (var room in targets)
			{
				entityToTargetMap.Add(room.EntityId, room);
				foreach (var x in room.ObjectsLink)
				{
					if (!objToEntityTargetMap.ContainsKey(x))
						objToEntityTargetMap.Add(x, room.EntityId);
				}
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Builds a search that matches entities carrying the flag attribute for the given spatial
		/// type. The attribute's name and category, each with its display form, go into one
		/// property condition, which is wrapped in a single-token set with Any resolution.
		/// </summary>
		Search.Condition GetRoomOrAreaSearchCondition(SpatialType type)
		{
			AttribBase attrib;
			Search.PropertyCondition.NameType propName, propCategoryName;

			// Any value not listed here falls back to the room flag attribute.
			switch(type)
			{
				case SpatialType.Areas:
					attrib = EntityAttributes.EvvirelAreaFlagAttrib;
					break;
				case SpatialType.Spaces:
					attrib = EntityAttributes.AlvaTecaceFlagAttrib;
					break;
				case SpatialType.Rooms:
				default:
					attrib = EntityAttributes.EvvirelRoomFlagAttrib;
					break;
			}

			propName = new Search.PropertyCondition.NameType(attrib.name, attrib.display_name);
			propCategoryName = new Search.PropertyCondition.NameType(attrib.category_name, attrib.category_display_name);	
			var type2 = new Search.PropertyCondition.DataType(Search.PropertyCondition.DataType.TypeEnum.None, null);
			var propCondition = new Search.PropertyCondition(
				Search.PropertyCondition.FlagsEnum.None,
				propCategoryName,
				propName,	
				type2,
				Search.PropertyCondition.TestEnum.prop
				);	

			var roomFilter = new List<Search.Set.Token>() { new Search.Set.Token(Search.Set.TokenEnum.Condition, propCondition) };
			var roomSet = new Search.Set(false, Search.Set.ResolutionEnum.Any, roomFilter);

			return new Search.SetCondition(null, roomSet);
		}

		enum SpatialType 
		{
			Rooms,
			Areas,
			Spaces
		}

		/// <summary>
		/// Runs the search for one spatial type and passes the matching entity IDs to
		/// FillRoomOrAreaDataWith. A failed search is converted to a ResultInfo and returned
		/// without filling anything.
		/// </summary>
		async Task<ResultInfo> UpdateRoomsOrAreaByCondition(SpatialType type)
		{
			var condition = GetRoomOrAreaSearchCondition(type);	
			var (res, entityIds) = await SafeSearchAsync(condition);
			if (res != TreeModelResult.OK)
				return TreeModelResult2ResultInfo(res);
			return await FillRoomOrAreaDataWith(type, entityIds);
		}

		/// <summary>
		/// Refreshes rooms, then areas, then spaces in that order. The first failure stops the
		/// chain, so the later types keep their old data and the failing result is returned.
		/// </summary>
		internal async Task<ResultInfo> UpdateRoomsAndAreasAsync()
		{
			var res = await UpdateRoomsOrAreaByCondition(SpatialType.Rooms);
			if (res.IsOk)
				res = await UpdateRoomsOrAreaByCondition(SpatialType.Areas);
			if (res.IsOk)
				res = await UpdateRoomsOrAreaByCondition(SpatialType.Spaces);
			return res;
		}

		public int UserPropValuesModifyCounter { get; private set; } = 0;

		public SceneBuilder THIS { get; private set; }
		public bool IsBusy { get { return busy; } }

		/// <summary>
		/// Yields the owner of every DBConnection factory cast to InstanceCadPartRegular. The cast
		/// gives null when the owner is another type, and that null is still yielded, so callers
		/// must check for it.
		/// </summary>
		internal IEnumerable<InstanceCadPartRegular> GetInstancesCadPartRegular()
		{
			InstanceCadPartRegular instance;
			for (int iFactory = 0; iFactory < entitiesFactories.Count; iFactory++)
			{
				var dbl = entitiesFactories[iFactory] as DBConnection;
				if (dbl != null)
				{
					instance = dbl.ownerObject as InstanceCadPartRegular;
					yield return instance;		
				}
			}
		}

		/// <summary>
		/// Same as the overload above, but it starts at startIndex and pairs each instance with its
		/// index in entitiesFactories. The instance can likewise be null.
		/// </summary>
		internal IEnumerable<(InstanceCadPartRegular, int)> GetInstancesCadPartRegular(int startIndex)
		{
			InstanceCadPartRegular instance;
			for (int iFactory = startIndex; iFactory < entitiesFactories.Count; iFactory++)
			{
				var dbl = entitiesFactories[iFactory] as DBConnection;
				if (dbl != null)
				{
					instance = dbl.ownerObject as InstanceCadPartRegular;
					yield return (instance, iFactory);		
				}
			}
		}

		/// <summary>
		/// Unlike the regular-part enumerators, this one skips parts that are not point clouds, so
		/// it never yields null.
		/// </summary>
		internal IEnumerable<InstanceCadPartPointCloud> GetInstancesCadPartPC()
		{
			InstanceCadPartPointCloud instance;
			foreach (var part in THIS.instanceCadParts)
			{
				instance = part as InstanceCadPartPointCloud;
				if (instance != null)
					yield return instance;		
			}
		}

		/// <summary>
		/// A token whose busy_count differs from the current one belongs to a request that has
		/// already ended or been replaced, so it is ignored. Under the lock, the request flag is
		/// set only once per busy period, and each item's SQLite connection is interrupted to stop
		/// running queries.
		/// </summary>
		public void RequestCancel(TreeModelCancelToken token = null)
		{
			if (token != null && token.busy_count != busy_count)
				return;
			lock (userCancelState)
			{
				if (IsBusy && !(userCancelState.request))
				{
					userCancelState.request = true;
					foreach (var entitiesFactory in items)
						entitiesFactory.SQLiteConnectionInterrupt();
				}
			}
		}

		/// <summary>
		/// Asks for cancellation and then blocks until busy clears. The token check is repeated
		/// here so that a stale token does not make the caller wait on an unrelated request.
		/// </summary>
		public void Cancel(TreeModelCancelToken token = null)
		{
			if (token != null && token.busy_count != busy_count)
				return;
			RequestCancel(token);
			Wait();
		}

		/// <summary>
		/// Polls every 10 ms until request_end clears busy. Calling it on the thread that must
		/// finish the request would never return.
		/// </summary>
		public void Wait()
		{
			while (IsBusy)
			{
				System.Threading.Thread.Sleep(10);
			}
		}

		/// <summary>
		/// Waits for any running request to end, then marks a new one as busy and bumps busy_count
		/// so that tokens and timeouts can tell requests apart.
		/// </summary>
		void request_start(TreeModelCancelToken token = null, double timeout_sec = 0.0)
		{
			Wait();
			userCancelState.request = false;
			busy = true;
			++(busy_count);
			if (token != null)
				token.busy_count = busy_count;
			// The timeout cancels only if busy_count still equals the value captured at start.
			// Example: start moves busy_count to 5 and request_end moves it to 6, so a timeout
			// firing later sees 5 != 6 and does nothing.
			if (timeout_sec > 0.0)
			{
				var cnt = busy_count;
				MainThreadActions.Add(timeout_sec, () => {
					if (cnt == busy_count)
						RequestCancel();
				});
			}
		}

		/// <summary>
		/// Clears busy under the same lock RequestCancel uses, so a cancel cannot slip in half way.
		/// Bumping busy_count again makes the tokens and timeouts of the finished request stale.
		/// </summary>
		void request_end()
		{
			lock (userCancelState)
			{
				userCancelState.request = false;
				busy = false;
				++(busy_count);
			}
		}

		/// <summary>
		/// Saves selection flags in each item's own CAD connection and in each part that has
		/// AccessibleProps. The cached selection count is marked invalid because the flags may
		/// change afterwards.
		/// </summary>
		internal void SaveIsSelectedStates()
		{
			foreach (var e in items)
			{
				e.cad.dbc.SaveIsSelectedStates();
				foreach (var ic in e.cad.instanceCadParts)
				{
					if (ic.AccessibleProps)
						ic.dbc.SaveIsSelectedStates();
				}
			}
			selectionCountValid = false;
		}

		/// <summary>
		/// Mirrors SaveIsSelectedStates over the same connections. The cached count is marked
		/// invalid because the restored flags can differ from the current ones.
		/// </summary>
		internal void RestoreIsSelectedStates()
		{
			foreach (var e in items)
			{
				e.cad.dbc.RestoreIsSelectedStates();
				foreach (var ic in e.cad.instanceCadParts)
				{
					if (ic.AccessibleProps)
						ic.dbc.RestoreIsSelectedStates();
				}
			}
			selectionCountValid = false;
		}

		// ITreeModel	============
		#region ITreeModel
		#region GetChildren
		public IEnumerable<EntityID> GetChildren(EntityID entityID)
		{
			// An empty ID stands for the root, whose children are the top-level items. Unlike
			// TryGetFactory, the factory list is indexed directly here, so FactoryId must be in
			// range.
			if (entityID.IsEmpty)
				return Children;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityChildren(entityID);
			return emptyListEntities;
		}
		#endregion

		#region HasChildren
		/// <summary>
		/// At the root, there are children whenever any top-level item exists.
		/// </summary>
		public bool HasChildren(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return items.Count > 0;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityHasChildren(entityID);
			return false;
		}
		#endregion

		#region GetCountChildren
		public int GetCountChildren(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return items.Count;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityCountChildren(entityID);
			return 0;
		}

		/// <summary>
		/// Returns true if any object under the entity has a matrix with wrong winding. CAD
		/// factories and parts that cannot be drawn always give false.
		/// </summary>
		bool IsObjMatrixMirrored(in EntityID entityID, IEntitiesFactory factory)
		{
			if (entityID.IsEmpty)
				return false;

			if (factory is EntitiesFactoryCad)
				return false;

			DBConnection cadFactory;
			if ((cadFactory = (factory as DBConnection)) != null)
			{
				var instanceCadPart = (cadFactory.ownerObject as InstanceCadPartRegular);
				if ((instanceCadPart != null) && instanceCadPart.AccessibleDraw)
				{
					// Marks the entity in a pooled state array and applies MakeBelow to it. The
					// scan then tests each object whose mapped entity is set, and stops at the
					// first mirrored matrix.
					var A = cadFactory.poolArrayStates.Get();
					A.Set(entityID.IdInFactory, true);
					cadFactory.MakeBelow(A, false);
					var n = cadFactory.objectToEntityMap.Length;
					var g = instanceCadPart.cadPart;
					for (var i = 0; i < n; i++)
					{
						if (A.IsSet(cadFactory.objectToEntityMap[i]))
						{
							var matrix = g.getObject(i).matrix;
							if (matrix.HasWrongWinding())
								return true;
						}
					}
				}
			}

			return false;
		}
		#endregion

		#region GetRevizitoName
		/// <summary>
		/// Returns "Root" for an empty ID, "Removed" when the ID is valid but its factory slot is
		/// null, and "Unknown" when the ID is invalid.
		/// </summary>
		public string GetEvvirelName(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return "Root";
			if (entityID.IsValid)
			{
				var factory = entitiesFactories[entityID.FactoryId];
				if (factory != null)
					return factory.EntityEvvirelName(entityID);
				return "Removed";
			}
			return "Unknown";
		}

		public EntityIdNamed GetEntityIdNamed(EntityID entityId)
		{
			return new EntityIdNamed(entityId, GetEvvirelName(entityId));
		}
		#endregion

		#region GetATID
		public string GetATID(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return string.Empty;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityATID(entityID);
			return string.Empty;
		}
		#endregion

		#region GetChildrenEvvirelNameTheSame
		/// <summary>
		/// name is always assigned, as empty, before any early return. A null factory yields false
		/// through the ?? operator.
		/// </summary>
		public bool ChildrenEvvirelNameTheSame(EntityID entityId, out string name)
		{
			name = string.Empty;
			if (entityId.IsEmpty)
				return false;
			return entitiesFactories[entityId.FactoryId]?.EntityChildrenEvvirelNameTheSame(entityId, out name) ?? false;
		}
		#endregion

		#region GetNodeType/GetChildrenNodeTypeTheSame
		public HierarchyNodeType GetNodeType(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return HierarchyNodeType.Unknown;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityNodeType(entityID);
			return HierarchyNodeType.Unknown;
		}

		public bool ChildrenNodeTypeTheSame(EntityID entityID, out HierarchyNodeType nodeType)
		{
			nodeType = HierarchyNodeType.Unknown;
			if (entityID.IsEmpty)
				return false;
			var factory = entitiesFactories[entityID.FactoryId];
			return factory?.EntityChildrenNodeTypeTheSame(entityID, out nodeType) ?? false;
		}
		#endregion
		#endregion //ITreeModel

		// ISceneProps ====================
		#region  ISceneProps

		public bool IsPCloud(EntityID entity)
		{
			// Only EntitiesFactoryCad factories can report point clouds; any other factory, or an
			// unresolvable ID, gives false.
			var factory = TryGetFactory(entity) as EntitiesFactoryCad;
			if (factory == null)
				return false;
			return factory.IsPCloud(entity);
		} 
		#endregion

		// ISceneSelection ==============
		#region ISceneSelection

		#region GetParent
		public EntityID GetParent(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return EntityID.Empty;
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityParent(entityID);
			return EntityID.Empty;
		}
		#endregion

		#region GetPath
		public List<EntityID> GetPath(EntityID entityID)
		{
			if (entityID.IsEmpty)
				return new List<EntityID>();
			var factory = entitiesFactories[entityID.FactoryId];
			if (factory != null)
				return factory.EntityPath(entityID);
			return new List<EntityID>();
		}
		#endregion

		#region SetIsSelected

		/// <summary>
		/// Waits for any running request before changing the flag. The smart selection is kept in
		/// step with the factory, and listeners are told that the selection changed.
		/// </summary>
		public void SetIsSelected(EntityID entityID, bool value)
		{
			var factory = TryGetFactory(entityID);
			if (factory == null)
				return;
			Wait();
			factory.EntitySetIsSelected(entityID, value);
			if (value)
				smartSelection.Select(entityID);
			else
				smartSelection.Unselect(entityID);
			smartSelectionChanged = true;
			THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
		}
		#endregion

		#region SetIsPostSelected
		/// <summary>
		/// Marks the post-selection count stale so that the next CountPostSelected call recomputes
		/// it.
		/// </summary>
		public void SetIsPostSelected(EntityID entityID, bool value)
		{
			var factory = TryGetFactory(entityID);
			if (factory == null)
				return;
			Wait();
			factory.EntitySetIsPostSelected(entityID, value);
			postSelectionCountValid = false;
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
		}
		#endregion

		#region SetPostSelectedFromSelected
		/// <summary>
		/// indx and count address the global ordering of selected entities across all items. The
		/// range is clamped: with 10 selected, indx 8 and count 5 become count 2. An out-of-range
		/// indx or a count of zero or less returns 0 with no change.
		/// </summary>
		public int SetPostSelectedFromSelected(int indx, int count) //Units is indx from Selected
		{
			Wait();
			if (indx < 0 || indx >= CountSelected || count <= 0)
				return 0;
			if (indx + count > CountSelected)
				count = CountSelected - indx;

			var cnt = count;
			var fSelectedOffset = 0;
			// Each factory gets the number of selected entities before it, as fSelectedOffset, so
			// it can map the global indx into its own range. Factories with nothing selected are
			// skipped. indx and cnt advance by the number of entries each factory handled.
			foreach (var factory in items)
			{
				var cntFactorySelected = factory.CountSelected;
				if (cntFactorySelected > 0)
				{
					var x = factory.SetPostSelectedFromSelected(fSelectedOffset, indx, cnt);
					indx += x;
					cnt -= x;
					if (cnt <= 0)
						break;
					fSelectedOffset += cntFactorySelected;
				}
			}
			if (cnt != 0)
				Log.Write("OOPS!!! TreeModel.SetPostSelectedFromSelected.cnt = {0}", cnt);

			postSelectionCountValid = false;
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
			// Returns how many entries were actually post-selected, which is fewer than count if
			// the factories handled fewer.
			return count - cnt;
		}
		#endregion

		#region GetIsSelected
		public bool GetIsSelected(EntityID entityID)
		{
			var factory = TryGetFactory(entityID);
			if (factory != null)
			{
				Wait();
				return factory.EntityGetIsSelected(entityID);
			}
			return false;
		}
		#endregion

		#region GetIsPostSelected
		public bool GetIsPostSelected(EntityID entityID)
		{
			var factory = TryGetFactory(entityID);
			if (factory != null)
			{
				Wait();
				return factory.EntityGetIsPostSelected(entityID);
			}
			return false;
		}
		#endregion

		#region TryGetFactory
		/// <summary>
		/// Returns null for empty or invalid IDs and for a FactoryId beyond the list, so callers
		/// that use it can pass any ID. The slot itself can also hold null.
		/// </summary>
		IEntitiesFactory TryGetFactory(EntityID entityID)
		{
			if (!entityID.IsEmpty && entityID.IsValid && entityID.FactoryId < entitiesFactories.Count)
				return entitiesFactories[entityID.FactoryId];
			return null;

		}
		#endregion

		#region GetIsSelectedInHierarchy
		/// <summary>
		/// Waits, then rebuilds the per-hierarchy selection states before reading, so the answer
		/// reflects the latest selection.
		/// </summary>
		public bool GetIsSelectedInHierarchy(EntityID entityID)
		{
			var factory = TryGetFactory(entityID);
			if (factory != null)
			{
				Wait();
				MakeSelectedStatesInInHierarchy();
				return factory.EntityGetIsSelectedInHierarchy(entityID);
			}
			return false;
		}

		/// <summary>
		/// Skips both Wait and the rebuild, so it reads whatever hierarchy states were last made.
		/// </summary>
		public bool getIsSelectedInHierarchy(EntityID entityID)
		{
			var factory = TryGetFactory(entityID);
			if (factory != null)
			{
				return factory.EntityGetIsSelectedInHierarchy(entityID);
			}
			return false;
		}
		#endregion

		#region IsAnySelected
		/// <summary>
		/// At the root, the answer is true if any item is itself selected or has a selected
		/// descendant.
		/// </summary>
		public bool GetIsAnyChildsSelected(EntityID entityID)
		{
			Wait();
			if (entityID.IsEmpty)
			{
				foreach (var factory in items)
				{
					if (factory.IsSelected || factory.IsAnyChildsSelected)
						return true;
				}
			}
			else
			{
				var factory = TryGetFactory(entityID);
				if (factory != null)
					return factory.EntityIsAnyChildsSelected(entityID);
			}
			return false;
		}
		#endregion

		#region GetIsAnyChildsSelectedCount
		public int GetAllSelectedChildrenCount(EntityID entityID)
		{
			Wait();
			if (entityID.IsEmpty)
				return CountSelected;
			var factory = TryGetFactory(entityID);
			if (factory != null)
				return factory.EntityGetAllSelectedChildrenCount(entityID);
			return 0;
		}
		#endregion

		#region GetChildrenIsSelectedOrIsAnyChildsSelected
		/// <summary>
		/// This is an iterator, so Wait runs when enumeration starts, not when the method is
		/// called. At the root, one ID is yielded for each item that is selected or has selected
		/// descendants.
		/// </summary>
		public IEnumerable<EntityID> GetChildrenIsSelectedOrIsAnyChildsSelected(EntityID entityID)
		{
			Wait();
			IEntitiesFactory factory;
			if (entityID.IsEmpty)
			{
				for (int i = 0; i < items.Count; i++)
				{
					if (items[i].IsSelected || items[i].IsAnyChildsSelected)
						yield return new EntityID(items[i].EntitiesFactoryId, 1, 0);
				}
			}
			else
			{
				factory = TryGetFactory(entityID);
				if (factory != null)
					foreach (var id in factory.EntityChildrenIsSelectedOrIsAnyChildsSelected(entityID))
						yield return id;
			}
		}
		#endregion

		#region (UnSelected|unSelected)All, UnPostSelectedAll, unSelectAllItems
		/// <summary>
		/// Since everything is cleared, the count cache is set valid at zero directly instead of
		/// being recomputed. Post-selection is cleared as well.
		/// </summary>
		private void unSelectedAll()
		{
			smartSelection.Reset();
			smartSelectionChanged = true;
			selectionCountValid = true;
			selectionCount = 0;
			unSelectAllItems();
			unPostSelectedAll();
		}
		private void unSelectAllItems()
		{
			foreach (var factory in items)
				factory.unSelectAll();
		}
		public void UnSelectedAll()
		{
			Wait();
			unSelectedAll();
			THIS.sendChangedVisualState(new ChangedVisualState { Selection = true });
		}

		/// <summary>
		/// The post-selected IDs are copied first, because UnPostSelectedAll clears them. Each
		/// copied ID is then deselected, and all of this runs inside a CollectChangedVisualState
		/// scope.
		/// </summary>
		public void DeselectPostSelectedInSelected()
		{
			List<EntityID> prev = new List<EntityID>();
			GetPostSelected(prev, 0, CountPostSelected);
			using (new CollectChangedVisualState(false))
			{
				prev.ForEach((v) => SetIsSelected(v, false));
				UnPostSelectedAll();
			}
		}
		private void unPostSelectedAll()
		{
			postSelectionCountValid = true;
			postSelectionCount = 0;
			foreach (var factory in items)
				factory.unPostSelectAll();
		}
		public void UnPostSelectedAll()
		{
			Wait();
			unPostSelectedAll();
			THIS.sendChangedVisualState(new ChangedVisualState { PostSelection = true });
		}

		#endregion

		#region CountSelected
		/// <summary>
		/// Waits for any running request, then returns the cached total.
		/// </summary>
		public int CountSelected
		{
			get
			{
				Wait();
				return countSelected;
			}
		}
		/// <summary>
		/// Recomputes only when the cache is invalid. Each item refreshes its own count, and the
		/// sum is cached until something marks it invalid again.
		/// </summary>
		private int countSelected
		{
			get
			{
				if (!selectionCountValid)
				{
					var cnt = 0;
					foreach (var factory in items)
					{
						factory.UpdateCountSelected();
						cnt += factory.CountSelected;
					}
					selectionCount = cnt;
					selectionCountValid = true;
				}
				return selectionCount;
			}
		}
		#endregion

		#region CountPostSelected
		public int CountPostSelected
		{
			get
			{
				Wait();
				return countPostSelected;
			}
		}
		private int countPostSelected
		{
			get
			{
				if (!postSelectionCountValid)
				{
					var cnt = 0;
					foreach (var factory in items)
					{
						factory.UpdateCountPostSelected();
						cnt += factory.CountPostSelected;
					}
					postSelectionCount = cnt;
					postSelectionCountValid = true;
				}
				return postSelectionCount;
			}
		}
		#endregion

		#region GetSelected
		/// <summary>
		/// Uses the public CountSelected, so it waits before sizing the request.
		/// </summary>
		public int GetAllSelected(List<EntityID> buffer)
		{
			return GetSelected(buffer, 0, CountSelected);
		}
		public int GetSelected(List<EntityID> buffer, int indx, int count)
		{
			Wait();
			return getSelected(buffer, indx, count);
		}
		private int getAllSelected(List<EntityID> buffer)
		{
			return getSelected(buffer, 0, countSelected);
		}
		/// <summary>
		/// Reads the count without Wait, so it can run while a request holds busy. Example: item A
		/// has 3 selected and item B has 4, and indx 2 with count 3 is asked. If A adds 1 entry,
		/// indx becomes 3 and cnt 2; B then gets offset 3, and if it adds 2, cnt reaches 0 and 3 is
		/// returned.
		/// </summary>
		private int getSelected(List<EntityID> buffer, int indx, int count)
		{
			if (indx < 0 || indx >= countSelected || count <= 0)
				return 0;
			if (indx + count > countSelected)
				count = countSelected - indx;

			var cnt = count;
			var fSelectedOffset = 0;
			foreach (var factory in items)
			{
				var cntFactorySelected = factory.CountSelected;
				if (cntFactorySelected > 0)
				{
					var x = factory.GetSelected(fSelectedOffset, buffer, indx, cnt);
					indx += x;
					cnt -= x;
					if (cnt <= 0)
						break;
					fSelectedOffset += cntFactorySelected;
				}
			}
			// cnt stays non-zero only when the items together supplied fewer entries than their
			// counts promised; the result is then smaller than count.
			if (cnt != 0)
				Log.Write("OOPS!!! TreeModel.GetSelected.cnt = {0}", cnt);

			return count - cnt;
		}
		#endregion

		#region GetPostSelected

		public int GetAllPostSelected(List<EntityID> buffer)
		{
			return GetPostSelected(buffer, 0, CountPostSelected);
		}

		/// <summary>
		/// Works like getSelected but over post-selected entities, using the waiting public count
		/// for its bounds.
		/// </summary>
		public int GetPostSelected(List<EntityID> buffer, int indx, int count)
		{
			Wait();
			if (indx < 0 || indx >= CountPostSelected || count <= 0)
				return 0;
			if (indx + count > CountPostSelected)
				count = CountPostSelected - indx;

			var cnt = count;
			var fSelectedOffset = 0;
			foreach (var factory in items)
			{
				var cntFactoryPostSelected = factory.CountPostSelected;
				if (cntFactoryPostSelected > 0)
				{
					var x = factory.GetPostSelected(fSelectedOffset, buffer, indx, cnt);
					indx += x;
					cnt -= x;
					if (cnt <= 0)
						break;
					fSelectedOffset += cntFactoryPostSelected;
				}
			}
			if (cnt != 0)
				Log.Write("OOPS!!! TreeModel.GetPostSelected.cnt = {0}", cnt);
			return count - cnt;
		}

		#endregion

		#region CorrectPostSelectedFromSelected
		/// <summary>
		/// Asks each item to bring its post-selection in line with its selection. Returns true only
		/// if the post-selected total changed. With nothing post-selected, the items are not
		/// touched and false is returned.
		/// </summary>
		public bool CorrectPostSelectedFromSelected()
		{
			Wait();
			var x = countPostSelected;
			if (x == 0)
				return false;
			foreach (var factory in items)
			{
				factory.CorrectPostSelectedFromSelected();
			}
			postSelectionCountValid = false;
			return x != countPostSelected;
		}
		#endregion
		#endregion
	}
}
