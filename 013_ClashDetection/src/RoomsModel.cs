/*
 * Holds the state behind a rooms list view: the ordering mode, the sorted rooms and non-empty
 * levels from the scene, the selected level and room, and maps between flat node ids and the rows
 * they stand for. UpdateData builds the ordered levels, then the ordered rooms, then the lookup
 * caches. The node-id lookups (GetRoom, GetLevel, IsRoom and the GetNodeIdFor methods) read those
 * lists and caches, so they reflect the scene only after UpdateData has run. Setters store choices
 * in PlayerPrefs and raise the change, view-reset, data-type and search-reset events for
 * listeners.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using static ralveto.Project.Props5;
using vim;

public sealed class RoomsModel
{
	private const string AreRoomsVisibleKey = "SceneRoomsEnabled";
	private const string RoomsControllerDataTypeKey = "rooms.filter";

	/// <summary>
	/// In Levels mode node id 0 stands for CurrentLevel, so the ordered levels start at node id 1.
	/// </summary>
	public const int CurrentLevelNodeId = 0;
	
	private IReadOnlyList<SceneBuilder.LevelMem> _orderedLevels;
	private IList<SceneBuilder.RoomData> _orderedRooms;
	private IReadOnlyList<SceneBuilder.RoomData> _selectedLevelRooms;
	private SceneBuilder.LevelMem _selectedLevel;
	
	private bool _areRoomsVisible = true;
	private DataTypeEnum _dataType = DataTypeEnum.None;
	
	/// <summary>
	/// A level that is not part of the scene; UpdateCurrentLevel sets its elevation, and its rooms
	/// are those whose own level has a matching elevation.
	/// </summary>
	public readonly SceneBuilder.LevelMem CurrentLevel = new SceneBuilder.LevelMem(EntityID.Empty, new LevelDef
	{
		name = "Current",
		id = LevelDef.CurrentLevelId
	});

	
	private int _selectedRoomId = -1;
	/// <summary>
	/// FormDataCaches fills these for Levels mode during search. This set holds the node ids of
	/// level rows, including 0.
	/// </summary>
	private readonly HashSet<int> levelNodeIds = new HashSet<int>();
	/// <summary>
	/// Maps a level row's node id to its index in OrderedLevels.
	/// </summary>
	private readonly IDictionary<int, int> nodeId2levelIndex = new Dictionary<int, int>();
	/// <summary>
	/// Maps a room row's node id to its level and its position in GetRoomsForLevel for that level.
	/// </summary>
	private readonly IDictionary<int, RoomIndex> nodeId2roomIndex = new Dictionary<int, RoomIndex>();
	/// <summary>
	/// The reverse of nodeId2roomIndex, keyed by room entity.
	/// </summary>
	private readonly IDictionary<EntityID, int> entityId2nodeId = new Dictionary<EntityID, int>();

	public RoomsModel()
	{
	}

	public void Initialize()
	{
		int type = PlayerPrefs.GetInt(RoomsControllerDataTypeKey, (int) DataTypeEnum.RoomsByName);
		// Goes through the property rather than the field, so a change from the initial None
		// stores the value, sorts the rooms and raises events.
		DataType = EnumUtil.FromInt(type, DataTypeEnum.RoomsByName);
		_areRoomsVisible = PlayerPrefs.GetInt(AreRoomsVisibleKey, 1) == 1;
	}

	public bool IsSearchActive { get; set; }

	public event Action OnChanged;

	private void FireRefreshRequest()
	{
		OnChanged?.Invoke();
	}

	public event Action OnViewReseted;
	private void FireViewResetRequest()
	{
		OnViewReseted?.Invoke();
	}

	public event Action OnDataTypeChanged;
	private void FireDataTypeChanged()
	{
		OnDataTypeChanged?.Invoke();
	}

	public event Action OnSearchReseted;
	private void FireSearchReseted()
	{
		OnSearchReseted?.Invoke();
	}

	public bool AreRoomsVisible
	{
		get => _areRoomsVisible;
		set
		{
			if (_areRoomsVisible == value)
				return;
			
			_areRoomsVisible = value;
			PlayerPrefs.SetInt(AreRoomsVisibleKey, _areRoomsVisible ? 1 : 0 );
			// Keeps the scene's room display in step with the stored flag.
			RoomsInScene5.Instance.IsVisible = _areRoomsVisible;
			FireRefreshRequest();
		}
	}

	public DataTypeEnum DataType
	{
		get => _dataType;
		set
		{
			if (_dataType == value)
				return;

			var oldDataType = _dataType;
			_dataType = value;
			PlayerPrefs.SetInt(RoomsControllerDataTypeKey, (int) _dataType);
			// The room sort order depends on DataType, so the list is rebuilt on every change.
			FormOrderedRoomsList();
			// Node ids mean different rows in Levels mode than in the flat room lists, so the
			// selection and search state are cleared whenever Levels is entered or left.
			if (oldDataType == DataTypeEnum.Levels || _dataType == DataTypeEnum.Levels)
			{
				SelectedRoomId = -1;
				SelectedLevel = null;
				FireViewResetRequest();
				FireSearchReseted();
			}
			
			FireDataTypeChanged();
			FireRefreshRequest();
		}
	}
	
	public int TotalElementCount
	{
		get
		{
			switch (DataType)
			{
				case DataTypeEnum.RoomsByName:
				case DataTypeEnum.RoomsByNumber:
					return OrderedRooms?.Count ?? 0;
				case DataTypeEnum.Levels:
					if (SelectedLevel != null)
					{
						var lvlRooms = SelectedLevelRooms;
						return lvlRooms?.Count ?? 0;
					}
					
					if (IsSearchActive)
					{
						// With 3 levels and 10 ordered rooms this gives 3 + 1 + 10 = 14. With no
						// levels the sum is null and falls back to 1, the CurrentLevel row.
						var count = (OrderedLevels?.Count + 1) ?? 1;
						var roomsCount = OrderedRooms?.Count ?? 0;
						return count + roomsCount;
					}
					else
					{
						return (OrderedLevels?.Count + 1) ?? 1;
					}
			}

			return 0;
		}
	}

	[CanBeNull]
	public SceneBuilder.RoomData GetRoom(int nodeId)
	{
		switch (DataType)
		{
			case DataTypeEnum.RoomsByName:
			case DataTypeEnum.RoomsByNumber:
				// In the flat modes a node id is simply an index into the sorted rooms.
				return OrderedRooms?.Count > nodeId && nodeId >= 0
					? OrderedRooms[nodeId] : null;
			case DataTypeEnum.Levels:
				if (SelectedLevel != null)
				{
					return SelectedLevelRooms?.Count > nodeId && nodeId >= 0
						? SelectedLevelRooms[nodeId] : null;
				}

				if (!IsSearchActive)
					return null;

				// During search, room rows are mixed in with level rows, so the cached level and
				// position are used to re-read the room from that level's list.
				if (!this.nodeId2roomIndex.TryGetValue(nodeId, out var roomIndex))
					return null;
				
				var lvlRooms = GetRoomsForLevel(roomIndex.level);
				var index = roomIndex.index;
				return index >= 0 && index < lvlRooms?.Count ? lvlRooms[index] : null;
		}

		return null;
	}

	[CanBeNull]
	public SceneBuilder.LevelMem GetLevel(int nodeId)
	{
		switch (DataType)
		{
			case DataTypeEnum.Levels:
				if (nodeId == CurrentLevelNodeId)
					return CurrentLevel;

				if (!IsSearchActive || SelectedLevel != null)
				{
					if (nodeId == CurrentLevelNodeId)
						return CurrentLevel;
				
					// Without search, rows are CurrentLevel followed by the levels, so node 2 maps
					// to OrderedLevels[1].
					var index = nodeId - 1;
					return GetLevelInOrderedList(index);
				}

				// During search, level node ids are spread out by the room rows, so the cached
				// index is used.
				if (!this.nodeId2levelIndex.TryGetValue(nodeId, out var roomIndex))
					return null;
				
				return GetLevelInOrderedList(roomIndex);
		}

		return null;
	}

	[CanBeNull]
	private SceneBuilder.LevelMem GetLevelInOrderedList(int index)
	{
		return (OrderedLevels?.Count > index) && index >= 0 ? OrderedLevels[index] : null;
	}

	public bool IsRoom(int nodeId)
	{
		switch (DataType)
		{
			case DataTypeEnum.RoomsByName:
			case DataTypeEnum.RoomsByNumber:
				return true;
			case DataTypeEnum.Levels:
				if (SelectedLevel != null)
					return true;
				// Any node id not recorded as a level row counts as a room.
				return IsSearchActive && !levelNodeIds.Contains(nodeId);
		}

		return false;
	}

	public void UpdateCurrentLevel(float elevation)
	{
		CurrentLevel.elevation = elevation;
		// Only CurrentLevel's room set depends on elevation, so the selected list is refreshed
		// only when it is selected.
		if (SelectedLevel == CurrentLevel)
		{
			SelectedLevelRooms = GetRoomsForLevel(CurrentLevel);
		}
	}
	
	private IReadOnlyList<SceneBuilder.LevelMem> OrderedLevels
	{
		get => _orderedLevels;
		set
		{
			if (_orderedLevels == value)
				return;
			_orderedLevels = value;
			FireRefreshRequest();
		}
	}

	public int GetLevelIndexInOrderedCollection(SceneBuilder.LevelMem level)
	{
		// Matching uses SameAs rather than reference equality. CurrentLevel is not in the ordered
		// list, so it gives -1.
		if (level == null || level == CurrentLevel || OrderedLevels == null)
			return -1;
		for (var i = 0; i < OrderedLevels.Count; i++)
		{
			if (OrderedLevels[i].SameAs(level))
			{
				return i;
			}
		}

		return -1;
	}

	private IList<SceneBuilder.RoomData> OrderedRooms
	{
		get => _orderedRooms;
		set
		{
			if (_orderedRooms == value)
				return;
			_orderedRooms = value;
			FireRefreshRequest(); 
		}
	}
	
	private IReadOnlyList<SceneBuilder.RoomData> SelectedLevelRooms
	{
		get => _selectedLevelRooms;
		set
		{
			if (_selectedLevelRooms == value)
				return;
			_selectedLevelRooms = value;
			// A new room list invalidates row positions, so a view reset is raised instead of a
			// refresh.
			FireViewResetRequest();
		}
	}

	[CanBeNull]
	public SceneBuilder.LevelMem SelectedLevel
	{
		get => _selectedLevel;
		set
		{
			if (_selectedLevel == value)
				return;
			
			_selectedLevel = value;
			// A null level gives a null room list.
			SelectedLevelRooms = GetRoomsForLevel(_selectedLevel);
			FireSearchReseted();
			FireRefreshRequest();
		}
	}
	
	public int GetNodeIdForLevel(SceneBuilder.LevelMem lvl)
	{
		if (lvl == null)
			return -1;
		if (lvl == CurrentLevel)
			return 0;

		if (OrderedLevels == null)
		{
			return -1;
		}
		
		// Counts node ids the way FormDataCaches lays them out: each earlier level takes one id
		// plus one for each of its rooms. With levels A (2 rooms) and B, A is 1 and B is 1 + 2 + 1
		// = 4. A level that is not found gets the id after the last one.
		var index = 1;
		foreach (var l in OrderedLevels)
		{
			if (lvl == l)
				break;
			var nRooms = GetRoomsForLevel(l);
			if (nRooms != null)
			{
				index += nRooms.Count;
			}
			index++;
		}

		return index;
	}

	public int GetNodeIdForRoom(EntityID entityId)
	{
		if (entityId.Equals(EntityID.Empty))
			return -1;

		// In the list scans, an entity that is not found leaves id equal to the list's count.
		var id = 0;

		if (DataType == DataTypeEnum.Levels)
		{
			if (SelectedLevel != null)
			{
				foreach (var r in SelectedLevelRooms)
				{
					if (r.EntityId.Equals(entityId))
						break;
					id++;
				}
			}
			else if (!IsSearchActive || !entityId2nodeId.TryGetValue(entityId, out id))
			{
				// Without search, rooms have no node ids in the level overview. A failed
				// TryGetValue also lands here.
				id = -1;
			}
		}
		else
		{
			foreach (var r in OrderedRooms)
			{
				if (r.EntityId.Equals(entityId))
					break;
				id++;
			}
		}

		return id;
	}
	
	private IReadOnlyList<SceneBuilder.RoomData> GetRoomsForLevel(SceneBuilder.LevelMem level)
	{
		if (level == null)
			return null;
		
		IReadOnlyList<SceneBuilder.RoomData> result = null;
		if (level == CurrentLevel)
		{
			// CurrentLevel's rooms keep the OrderedRooms sort order. Rooms whose level is not in
			// OrderedLevels are left out.
			var rooms = new List<SceneBuilder.RoomData>();
			foreach (var room in OrderedRooms ?? new List<SceneBuilder.RoomData>())
			{
				var lvl = GetLevelIndexInOrderedCollection(room.LevelMem);
				if (lvl != -1 && SceneHelper.IsObjectMatchHeight(OrderedLevels[lvl].elevation, CurrentLevel.elevation))
				{
					rooms.Add(room);
				}
			}
			result = rooms;
		}
		else
		{
			var rooms = new List<SceneBuilder.RoomData>();
			// Several map keys can match the same level, so their rooms are merged and then sorted
			// by Name with the default string ordering.
			foreach (var kvp in SceneBuilder.Instance.LevelToRoomsMap.Where(l => l.Key?.SameAs(level) ?? false))
				rooms.AddRange(kvp.Value);
			
			result =  rooms.OrderBy(r => r.Name)
				.ToList();
		}

		return result;
	}

	public int SelectedRoomId
	{
		get => _selectedRoomId;
		set
		{
			if (_selectedRoomId == value)
				return;
			_selectedRoomId = value;
			FireRefreshRequest();
		}
	}

	public void Reset()
	{
		SelectedRoomId = -1;
		SelectedLevel = null;
	}

	public void ResetCaches()
	{
		levelNodeIds.Clear();
		nodeId2levelIndex.Clear();
		nodeId2roomIndex.Clear();
		entityId2nodeId.Clear();
	}
	
	public void UpdateData()
	{
		FireViewResetRequest();
		// Levels must be formed before the caches, because FormDataCaches walks OrderedLevels.
		FormOrderedLevelList();
		FormOrderedRoomsList();
		FormDataCaches();
	}

	private void FormOrderedLevelList()
	{
		var scene = Scene.vimRoot;
		OrderedLevels = FormNotEmptyOrderedLevelsCollection(scene?.DBScenesManager.OrderedAppliedLevels);
	}

	private IReadOnlyList<SceneBuilder.LevelMem> FormNotEmptyOrderedLevelsCollection(IReadOnlyCollection<SceneBuilder.LevelMem> collection)
	{
		if (collection == null)
			return null;
		
		var list = new List<SceneBuilder.LevelMem>(collection.Count);
		foreach (var level in collection)
		{
			// Keeps only levels that have at least one room in some matching map entry. An empty
			// result becomes null, so the counts fall back to the CurrentLevel row alone.
			if (SceneBuilder.Instance.LevelToRoomsMap.Where(kvp => kvp.Key.SameAs(level))
				.Any(kvp => kvp.Key != null && kvp.Value?.Count > 0))
			{
				list.Add(level);
			}
		}
		
		return list.Count > 0 ? list : null;
	}

	private void FormOrderedRoomsList()
	{
		var scene = Scene.vimRoot;
		OrderedRooms = FormOrderedRoomsCollection(scene?.DBScenesManager.Rooms);
	}

	private void FormDataCaches()
	{
		levelNodeIds.Clear();
		nodeId2levelIndex.Clear();
		nodeId2roomIndex.Clear();
		entityId2nodeId.Clear();
		// Node 0 is always a level row (CurrentLevel), even when there are no ordered levels.
		levelNodeIds.Add(0);
		
		if (OrderedLevels == null || SceneBuilder.Instance == null)
			return;
		
		var nRoomsUntillCurrentLevel = 0;
		var nodeId = 1;
		var duplicatedRooms = new Dictionary<SceneBuilder.RoomData, int>();
		foreach (var level in OrderedLevels)
		{
			levelNodeIds.Add(nodeId);
			// Subtracting the rooms already numbered turns the node id into a level index. For
			// example, A at node 1 gives 1 - 0 - 1 = 0, and B at node 4 after A's 2 rooms gives 4
			// - 2 - 1 = 1.
			var index = nodeId - nRoomsUntillCurrentLevel - 1;
			nodeId2levelIndex.Add(nodeId, index);
			// The floor's rooms as GetRoom reads them (merged and sorted), so a room's index picks it there.
			var roomsOnLevel = GetRoomsForLevel(level);
			if (roomsOnLevel != null)
			{
				for (var i = 0; i < roomsOnLevel.Count; i++)
				{
					var room = roomsOnLevel[i];

					// A room whose entity already has a node id gets no row of its own. It is only
					// counted for the error log below, so it does not shift the later ids.
					if (entityId2nodeId.ContainsKey(room.EntityId))
					{
						var nDuplicates = 0;
						duplicatedRooms.TryGetValue(room, out nDuplicates);
						nDuplicates += 1;
						duplicatedRooms[room] = nDuplicates;
						continue;
					}

					// The increment comes first, so a level's rooms take the ids right after the
					// level's own id.
					nodeId++;
					nRoomsUntillCurrentLevel++;
					var roomIndex = new RoomIndex
					{
						level = level,
						index = i
					};
					nodeId2roomIndex.Add(nodeId, roomIndex);
					entityId2nodeId.Add(room.EntityId, nodeId);
				}
			}

			// Steps past the last room to the id of the next level.
			nodeId++;
		}

		if (duplicatedRooms.Count > 0)
		{
			var errText = $"Duplicated rooms: ";
			foreach (var kvp in duplicatedRooms)
			{
				errText += (string.Format("\n - \"{0}\" : {1}", kvp.Key.Name, kvp.Value));
			}
			Debug.LogError(errText); 
		}
	}

	private IList<SceneBuilder.RoomData> FormOrderedRoomsCollection(IEnumerable<SceneBuilder.RoomData> collection)
	{
		if (collection == null)
			return null;

		// Sorting a copy leaves the scene's collection untouched.
		var result =  new List<SceneBuilder.RoomData>(collection);
		var comparison = GetRoomsOrderComparison();
		result.Sort(comparison);
		return result;
	}

	private Comparison<SceneBuilder.RoomData> GetRoomsOrderComparison()
	{
		Comparison<SceneBuilder.RoomData> byName = (room1, room2) =>
			NaturalOrderComparer.Instance.Compare(room1?.Name, room2?.Name);
		
		Comparison<SceneBuilder.RoomData> byNumber = (room1, room2) =>
			NaturalOrderComparer.Instance.Compare(room1?.Number, room2?.Number);
		
		return DataType == DataTypeEnum.RoomsByNumber ? byNumber : byName;
	}

	public enum DataTypeEnum
	{
		/// <summary>
		/// None is only the starting value. It lets the first assignment in Initialize count as a
		/// change.
		/// </summary>
		None = -1,
		RoomsByName = 0,
		RoomsByNumber = 1,
		Levels = 2,
	};

	/// <summary>
	/// Points to a room by its level and its position in GetRoomsForLevel for that level, which is
	/// the list GetRoom re-reads.
	/// </summary>
	private struct RoomIndex
	{
		public SceneBuilder.LevelMem level;
		public int index;
	}
	
	
}
