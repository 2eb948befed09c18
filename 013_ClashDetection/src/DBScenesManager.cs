/*
 * Keeps the levels, grids and rooms that apply to the current scene and raises OnWasChanged when
 * they change. The level and grid link descriptors are read from and written to the
 * VisualTabModelImpl singleton. SceneBuilder's link-to-levels and link-to-grids maps turn those
 * descriptors into concrete lists. Subscribe ties reloads to scene, link and model change events,
 * and Unsubscribe removes the same handlers. A reload clears all data, then rebuilds it only when
 * both SceneProps and SceneBuilder instances exist. Levels are kept twice: as applied and as a
 * deduplicated list sorted by descending elevation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using project.settings;
using static SceneBuilder;
using UnityEngine;
using static ralveto.Project.Props5;

public sealed class DBScenesManager {

    public const int InvalidLevelIndex = -1;
    public const int CurrentLevelIndex = -2;
    /// <summary>
    /// Derived from _originalAppliedLevels by FormOrderedLevelsList; only the AppliedLevels setter
    /// updates both fields together, and Reset clears both.
    /// </summary>
    IReadOnlyList<LevelMem> _orderedAppliedLevels;
    IReadOnlyList<LevelMem> _originalAppliedLevels;
    IReadOnlyList<GridMem> _appliedGrids;
    IReadOnlyList<RoomData> _rooms;

    #region ------------------------ GRIDS AND LEVELS REFS -------------------------
    /// <summary>
    /// The setter reads the model's Level, changes its link and assigns Level back to the
    /// singleton; an equal descriptor returns early, so nothing is written.
    /// </summary>
    public EntityIdNamed LevelsLinkedModelDescriptor {
        get { return project.settings.VisualTabModelImpl.Instance.Level.LinkIdNamed; }
        set {
            if(LevelsLinkedModelDescriptor.Equals(value)) {
                return;
            }

            var m = project.settings.VisualTabModelImpl.Instance.Level;
            m.LinkIdNamed = value;
            project.settings.VisualTabModelImpl.Instance.Level = m;
        }
    }

    public List<EntityIdNamed> GridsLinkedModelDescriptors {
        get { return project.settings.VisualTabModelImpl.Instance.Grids.LinkIdNameds; }
        set {
            // This is a reference comparison, so a different list with the same contents is still
            // written back to the model.
            if(GridsLinkedModelDescriptors == value) {
                return;
            }

            var m = project.settings.VisualTabModelImpl.Instance.Grids;
            m.LinkIdNameds = value;
            project.settings.VisualTabModelImpl.Instance.Grids = m;
        }
    }


    #endregion


    #region -------------------------- ON CHANGE EVENT ----------------------------

    public event Action OnWasChanged;
    void FireOnWasChanged() {
        OnWasChanged?.Invoke();
    }

    #endregion


    #region --------------------------------- DATA --------------------------------

    public IReadOnlyList<LevelMem> OrderedAppliedLevels {
        get { return _orderedAppliedLevels; }
    }

    public IReadOnlyList<LevelMem> AppliedLevels {
        get { return _originalAppliedLevels; }
        // A new reference rebuilds the ordered copy before firing OnWasChanged, so listeners
        // always see both lists in step; passing the same reference does nothing.
        private set {
            if(_originalAppliedLevels == value) {
                return;
            }

            _originalAppliedLevels = value;
            _orderedAppliedLevels = FormOrderedLevelsList(_originalAppliedLevels);

            FireOnWasChanged();
        }
    }

    public IReadOnlyList<GridMem> AppliedGrids {
        get { return _appliedGrids; }
        private set {
            if(_appliedGrids == value) {
                return;
            }

            _appliedGrids = value;

            FireOnWasChanged();
        }
    }

    public IReadOnlyList<RoomData> Rooms {
        get { return _rooms; }
        set {
            if(_rooms == value) {
                return;
            }

            _rooms = value;

            FireOnWasChanged();
        }
    }

    #endregion


    #region ------------------------------- MAIN LOGIC -----------------------------

    /// <summary>
    /// C# events are multicast, so each extra Subscribe call without an Unsubscribe adds the
    /// handlers again and reloads run once per registration.
    /// </summary>
    public void Subscribe() {
        SceneBuilder.OnChangedAliasEvvirelName += ReloadProjectData;
        Scene3DHelper.OnLoadedLinksChanged += ReloadProjectData;
        project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += ReloadLinkedModels;
    }

    public void Unsubscribe() {
        project.settings.VisualTabModelImpl.Instance.OnModelWasChanged -= ReloadLinkedModels;
        Scene3DHelper.OnLoadedLinksChanged -= ReloadProjectData;
        SceneBuilder.OnChangedAliasEvvirelName -= ReloadProjectData;
    }

    /// <summary>
    /// Fields are cleared directly rather than through the setters, so Reset itself raises no
    /// OnWasChanged.
    /// </summary>
    public void Reset() {
        _rooms = null;
        _appliedGrids = null;
        _originalAppliedLevels = null;
        _orderedAppliedLevels = null;
    }

    public void ResetEvents() {
        OnWasChanged = null;
    }

    // Сначала нужно перезагрузить оригинальные settings проекта.
    public void ReloadLinkedModels() {
        Debug.LogWarning("========================= RELOAD linked models");
        // Reset runs first, so each setter below compares against null and fires for any non-null
        // result; one reload can raise OnWasChanged up to four times: levels, grids, rooms and the
        // final call.
        Reset();

        if(SceneProps.Instance != null && SceneBuilder.Instance != null) {
            UpdateLayersAndGrids();
            UpdateRooms();
        }

        // Fires even when the singletons are missing, so listeners learn that the data is now
        // null.
        FireOnWasChanged();
    }

    public void ReloadProjectData() {
        project.settings.VisualTabModelImpl.Instance.ReloadProjectData();
        ReloadLinkedModels();
    }

    void UpdateLayersAndGrids() {
        AppliedLevels = GetAppliedLevels(LevelsLinkedModelDescriptor);
        AppliedGrids = GetAppliedGrids(GridsLinkedModelDescriptors);
    }

    void UpdateRooms() {
        // A fresh copy is taken, so later changes to SceneBuilder's room list are not seen until
        // the next reload.
        Rooms = new List<RoomData>(SceneBuilder.Instance.Rooms);
    }

    #endregion


    #region --------------------------- STATIC HELPERS ----------------------------

    /// <summary>
    /// Returns null when the descriptor's link id is empty or has no entry in LinkToLevelsMap,
    /// because TryGetValue leaves the out value at its default on a miss.
    /// </summary>
    IReadOnlyList<LevelMem> GetAppliedLevels(EntityIdNamed descriptor) {

        IReadOnlyList<LevelMem> applideLevels = null;

        EntityID linkId = descriptor.EntityId;
        if(!linkId.IsEmpty) {
            SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(linkId, out applideLevels);
        }

        return applideLevels;
    }

    /// <summary>
    /// Concatenates the grids of every descriptor found in LinkToGridsMap, in descriptor order. It
    /// returns null for a null or empty list or when no descriptor matches. The list capacity comes
    /// from the first match only.
    /// </summary>
    List<GridMem> GetAppliedGrids(List<EntityIdNamed> descriptors) {

        List<GridMem> gridList = null;

        if(descriptors?.Count > 0) {
            IReadOnlyList<GridMem> grids = null;

            foreach(var descriptor in descriptors) {
                if(SceneBuilder.Instance.LinkToGridsMap.TryGetValue(descriptor.EntityId, out grids)) {
                    if(gridList == null) {
                        gridList = new List<GridMem>(grids.Count);
                    }
                    gridList.AddRange(grids);
                }
            }
        }

        return gridList;
    }

    sealed class LevelComparer : IEqualityComparer<LevelMem> {
        public bool Equals(LevelMem x, LevelMem y) {
            // A null x never equals anything; a null y is passed on to SameAs.
            return x != null && x.SameAs(y);
        }

        public int GetHashCode(LevelMem obj) {
            // HashSet deduplication only works if levels that are SameAs each other also share the
            // same name, since only matching hashes are compared.
            return obj.name.GetHashCode();
        }
    }

    /// <summary>
    /// Returns null for null input. Otherwise it drops duplicates by LevelComparer and sorts the
    /// rest by elevation, highest first. Example: elevations 0, 3, 3 for the same level, and -2
    /// give [3, 0, -2]. Ties keep no guaranteed order, because Array.Sort is unstable.
    /// </summary>
    public static LevelMem[] FormOrderedLevelsList(IEnumerable<LevelMem> collection) {
        if(collection == null) {
            return null;
        }

        HashSet<LevelMem> uniqueLevels = new HashSet<LevelMem>(collection, new LevelComparer());
        LevelMem[] sortedLevels = new LevelMem[uniqueLevels.Count];
        uniqueLevels.CopyTo(sortedLevels);
        Array.Sort(sortedLevels, (l1, l2) => l2.elevation.CompareTo(l1.elevation));
        return sortedLevels;
    }

    #endregion
}
