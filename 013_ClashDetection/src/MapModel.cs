/*
 * Holds the minimap's display switches and the level and grid data taken from the scene's database
 * manager. The grid, rooms and eye-offset switches are loaded from PlayerPrefs, defaulting to on,
 * and every later change is saved back and raises OnWasChanged. The constructor subscribes
 * UpdateModel to the database manager's change event and runs it once, so DBModel is filled from
 * the start. UpdateModel then refreshes the "Current" pseudo-level's offsets from the nearest
 * applied level. Any change to the applied level list resets the selection to CurrentLevel.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;
using vim;

public sealed class MapModel : IDisposable
{
    const string gridEnabledSaveString = "MinimapGridEnabled";
    const string roomsEnabledSaveString = "MinimapRoomsEnabled";
    public event Action OnWasChanged;
    public readonly EventedProperty<bool> IsGridEnabled = new EventedProperty<bool>(true);
    public readonly EventedProperty<bool> AreRoomsEnabled = new EventedProperty<bool>(true);
    public readonly EventedProperty<bool> IsEyeOffsetEnabled = new EventedProperty<bool>(true);

    public readonly EventedProperty<LevelDef> SelectedLevel = new EventedProperty<LevelDef>(null);
    public readonly LevelDef CurrentLevel = new LevelDef { id = LevelDef.CurrentLevelId, name = "Current" };
    public readonly DBMediator DBModel = new DBMediator();

    public MapModel()
    {
        SelectedLevel.Value = CurrentLevel;
        DBModel.OrderedAppliedLevels.OnChanged += _ =>
        {
            SelectedLevel.Value = CurrentLevel;
        };

        AreRoomsEnabled.Value = PlayerPrefs.GetInt(roomsEnabledSaveString, 1) == 1;
        IsGridEnabled.Value = PlayerPrefs.GetInt(gridEnabledSaveString, 1) == 1;
        const string IsEyeOffsetEnabledKey = "Map.IsEyeOffsetEnabled";
        IsEyeOffsetEnabled.Value = PlayerPrefs.GetInt(IsEyeOffsetEnabledKey, 1) == 1;

        // The save handlers are attached only after the stored values are loaded, so the initial
        // load neither writes back to PlayerPrefs nor raises OnWasChanged.
        IsGridEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(gridEnabledSaveString, value ? 1 : 0);
            FireOnWasChanged();
        };
        AreRoomsEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(roomsEnabledSaveString, value ? 1 : 0);
            FireOnWasChanged();
        };

        IsEyeOffsetEnabled.OnChanged += (value) =>
        {
            PlayerPrefs.SetInt(IsEyeOffsetEnabledKey, value ? 1 : 0);
            FireOnWasChanged();
        };

        Subscribe();
        UpdateModel();
    }

    public void Dispose()
    {
        UnSubscribe();
        IsGridEnabled.Dispose();
        AreRoomsEnabled.Dispose();
        IsEyeOffsetEnabled.Dispose();
        SelectedLevel.Dispose();
        OnWasChanged = null;
    }

    void Subscribe()
    {
        // With no scene root at construction nothing is subscribed; UnSubscribe makes the same
        // check, so the pair stays balanced.
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged += UpdateModel;
        }
    }
    void UnSubscribe()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.DBScenesManager.OnWasChanged -= UpdateModel;
        }
    }
    void UpdateModel()
    {
        DBModel.OrderedLinkedModels.Value = ProjectManager.Instance.OrderedLinkedModels;

        // Without a database manager, the level descriptor falls back to EntityIdNamed.Empty and
        // the other three values become null.
        var dbManager = Scene.vimRoot != null && Scene.vimRoot.DBScenesManager != null
            ? Scene.vimRoot.DBScenesManager
            : null;
        DBModel.AppliedLevelsModelDescriptor.Value = dbManager?.LevelsLinkedModelDescriptor ?? EntityIdNamed.Empty;
        DBModel.AppliedGridModelDescriptors.Value = dbManager?.GridsLinkedModelDescriptors;
        DBModel.OrderedAppliedLevels.Value = dbManager?.OrderedAppliedLevels;
        DBModel.AppliedGrids.Value = dbManager?.AppliedGrids;

        // This runs after OrderedAppliedLevels has been assigned, so the offset lookup uses the
        // fresh list.
        UpdateCurrentLevelData();
    }
    void UpdateCurrentLevelData()
    {
        // Uses whatever elevation CurrentLevel holds at that moment; when no suitable level
        // exists, both offsets fall back to 0.
        var definedLevel = FindClosestLevel(DBModel.OrderedAppliedLevels.Value, CurrentLevel.elevation);
        CurrentLevel.offsetToBase = definedLevel?.offsetToBase ?? 0;
        CurrentLevel.offsetToSurvey = definedLevel?.offsetToSurvey ?? 0;
    }

    /// <summary>
    /// Skips levels whose two offsets are both approximately zero and returns the nearest of the
    /// rest. A tie keeps the earlier level, because the test is a strict less-than. Example: for
    /// height 5 and levels at 0 (offset 1), 4 (offsets 0) and 9 (offset 2), level 4 is skipped and
    /// the deltas are 5 and 4, so level 9 wins. A null list or no qualifying level gives null.
    /// </summary>
    static LevelDef FindClosestLevel(IEnumerable<LevelDef> levels, float height)
    {
        if (levels == null)
        {
            return null;
        }
        float deltaHeight = float.MaxValue;
        LevelDef closestLevel = null;
        foreach (LevelDef level in levels)
        {
            if (!Mathf.Approximately(level.offsetToBase, 0) || !Mathf.Approximately(level.offsetToSurvey, 0))
            {
                float levelHeight = level.elevation;
                float delta = Mathf.Abs(height - levelHeight);
                if (delta < deltaHeight)
                {
                    deltaHeight = delta;
                    closestLevel = level;
                }
            }
        }
        return closestLevel;
    }

    void FireOnWasChanged()
    {
        OnWasChanged?.Invoke();
    }
}
