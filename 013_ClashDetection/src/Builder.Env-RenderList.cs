/*
 * Holds the builder's scene collections and lookup maps, and chooses the memory budget. Levels and
 * grids sit in lists, with maps from an anchor entity ID to the levels or grids tied to it. Rooms,
 * areas and spaces each get the same five containers. Fixed-size ray and plane buffers are kept as
 * fields. getMemoryLimits returns one of two min/max byte pairs, chosen by the culling flag.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using static aux.UnityHelpers;
using NFile = System.IO.File;

sealed public partial class SceneBuilder
{
    /// <summary>
    /// Сетка для рендеринга и физики
    /// </summary>
    List<LevelMem> levels = new List<LevelMem>();

    /// <summary>
    /// Сетки для перемещения с помощью скролла колёсика мышки и с помощью tab/shift+tab между уровнями
    /// </summary>
    List<GridMem> grids = new List<GridMem>();
    Ray getGrid_ray;
    /// <summary>
    /// Six-slot plane and flag arrays plus a result list; readonly fixes the references, so
    /// contents are refilled in place rather than reallocated.
    /// </summary>
    readonly Plane[] makePlanes_frustum = new Plane[6];
    readonly bool[] makePlanes_change = new bool[6];
    readonly List<Plane> makePlanes_res = new List<Plane>();
    ///<summary>
    /// маппинг якоря (слоя, близко к проекту, или сетки, близко к сцене) на список уровней, к этому слою привязанного
    ///</summary>
    Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<LevelMem>> linkToLevelsMap = new Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<LevelMem>>();
    /// <summary>
    /// Grid counterpart of linkToLevelsMap: same entity-ID key, a read-only list of grids as value.
    /// </summary>
    Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<GridMem>> linkToGridsMap = new Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<GridMem>>();

    List<GridIntersection> projectGridsIntersectionCache = new List<GridIntersection>();

    /// <summary>
    /// Merged materials keyed by a 64-bit value, at most one entry per key.
    /// </summary>
    Dictionary<ulong, MaterialMem> materialsMerged = new Dictionary<ulong, MaterialMem>();

    RayCast rayCast = new RayCast();

    /// <summary>
    /// Rooms: a list, then anchor to rooms, level to rooms, entity to its single room, and object
    /// ID back to the room's entity ID; the area and space groups repeat this layout.
    /// </summary>
    private List<RoomData> rooms = new List<RoomData>();
    private Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>> linkToRoomsMap = new Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>>();
    private Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToRoomsMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private Dictionary<ralveto.Project.Props5.EntityID, RoomData> entityToRoomMap = new Dictionary<ralveto.Project.Props5.EntityID, RoomData>();
    private Dictionary<ObjID, ralveto.Project.Props5.EntityID> objToEntityRoomMap = new Dictionary<ObjID, ralveto.Project.Props5.EntityID>();
    
    private List<RoomData> areas = new List<RoomData>();
    private Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>> linkToAreasMap = new Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>>();
    private Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToAreasMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private Dictionary<ralveto.Project.Props5.EntityID, RoomData> entityToAreaMap = new Dictionary<ralveto.Project.Props5.EntityID, RoomData>();
    private Dictionary<ObjID, ralveto.Project.Props5.EntityID> objToEntityAreaMap = new Dictionary<ObjID, ralveto.Project.Props5.EntityID>();
    
    private List<RoomData> spaces = new List<RoomData>();
    private Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>> linkToSpacesMap = new Dictionary<ralveto.Project.Props5.EntityID, IReadOnlyList<RoomData>>();
    private Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToSpacesMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private Dictionary<ralveto.Project.Props5.EntityID, RoomData> entityToSpaceMap = new Dictionary<ralveto.Project.Props5.EntityID, RoomData>();
    private Dictionary<ObjID, ralveto.Project.Props5.EntityID> objToEntitySpaceMap = new Dictionary<ObjID, ralveto.Project.Props5.EntityID>();

    /// <summary>
    /// Get memory limits by current strategy
    /// </summary>
    /// <param name="zone_max">Max memory zone</param>
    /// <param name="zone_min">Min memory zone</param>
    public void getMemoryLimits(out long zone_max, out long zone_min)
    {
        // Limits are bytes: (1 << 20) is one MiB, so the default general pair is 75 MiB to 2000
        // MiB; the L suffix on those defaults keeps the product in long.
        zone_min = _strategy_min_mem;
        zone_max = _strategy_max_mem;

        // With culling on, the frustum pair replaces it (75 MiB to 750 MiB by default); enabling
        // clipping turns culling off, so the general pair applies while clipping is active.
        if (_isCullingOn)
        {
            zone_min = _strategy_min_frustum_mem;
            zone_max = _strategy_max_frustum_mem;
        }
    }
}
