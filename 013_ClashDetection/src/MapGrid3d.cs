/*
 * Shows grid lines in the 3D view at the nearest level above and the nearest level below the
 * camera, or at a fixed level or the pivot point, depending on GridsIn3DMode. Settings and model
 * changes arrive through ApplySettings, UpdateModelOnNextFrame, ApplyPivotPoint and FixedLevel.
 * LateUpdate then applies them: it takes the pending level and grid lists from DBScenesManager,
 * chooses the levels for the red "above" and green "below" SceneGrid3d, sets their heights, and
 * redraws both. SnapToGrids asks both grids for a snap and returns the closer one.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using settings;
using UnityEngine;
using UI = UnityEngine.UI;

public class MapGrid3d : MonoBehaviour
{
    public static MapGrid3d Instance => Singleton<MapGrid3d>.Instance;
    private const int defaultPoolSize = 10;
    
    private Transform gridContainerBelow;
    private Transform gridContainerAbove;
    private SceneGrid3d gridAbove;
    private SceneGrid3d gridBelow;

    [SerializeField] private Canvas canvas;
    [SerializeField] private UI.Text labelPrefab;
    [SerializeField] private GameObject linePrefab;
    [SerializeField] public float visibleFontSize;
    [SerializeField] public float scaleFactor;
    [SerializeField] public int prefabFontSize;
    [SerializeField] public float linearFactor;
    [SerializeField] public bool EnableCollinearToCamera;
    [SerializeField] public bool EnableHorizontalVisibilityReduce;
    [SerializeField] public float CollinearToCameraFactor;
    [SerializeField] public float AbsoluteDistanceThreshold;
    [SerializeField] public float HorizontalDistanceThreshold;
    [SerializeField] public float MinZoomIn2d;
    [SerializeField] public bool CheckTiming;

    private bool doesNeedModelUpdate;
    private GridsIn3DMode currentMode;
    /// <summary>
    /// The visibility requested by the user. LateUpdate does nothing while this is false.
    /// </summary>
    private bool settingVisible;

    private float pivotPointElevation { get; set; }
    private IReadOnlyList<SceneBuilder.LevelMem> levelModel;
    private IReadOnlyList<SceneBuilder.GridMem> gridModel;
    
    private void Awake()
    {
        gridContainerBelow = new GameObject("Grid container below").transform;
        gridContainerAbove = new GameObject("Grid container above").transform;
        labelPrefab.CreatePool(20);               
        linePrefab.CreatePool(defaultPoolSize);
        labelPrefab.fontSize = prefabFontSize;
        gridAbove = new SceneGrid3d(canvas, Color.red, labelPrefab, linePrefab, gridContainerAbove);
        gridBelow = new SceneGrid3d(canvas, Color.green, labelPrefab, linePrefab, gridContainerBelow);
        // Applies the initial visibility. This is false unless settingVisible was set before
        // Awake.
        ToggleVisibility(settingVisible);
    }

    void LateUpdate()
    {
        // Skips all work when hidden, when no scene is built, or while a screenshot exists.
        if (!settingVisible)
            return;

        if (SceneBuilder.Instance == null)
            return;

        if (SceneBuilder.Instance.IsScreenShotExist())
            return;

        UpdateModel();
        UpdateLevelsVisibilityAndHeight();
        
        gridAbove.Redraw();
        gridBelow.Redraw();
    }

    /// <summary>
    /// Containers are only activated if a SceneBuilder exists. A hidden setting clears both grids
    /// through ToggleVisibility.
    /// </summary>
    public void ApplySettings(bool IsVisible, GridsIn3DMode gridsMode)
    {
        settingVisible = IsVisible;
        currentMode = gridsMode;
        ToggleVisibility(settingVisible && SceneBuilder.Instance != null);
        DisableScreenshot.Call();
    }

    /// <summary>
    /// Call this method to apply recent model changes. We can't detect model changes properly, so just trust the caller,
    /// who knows, if the refresh is needed
    /// </summary>
    public void UpdateModelOnNextFrame()
    {
        // Like the 2D grid, the refresh is deferred until LateUpdate.
        doesNeedModelUpdate = true;
    }

    #region LevelsAbove
    
    /// <summary>
    /// This filed contains defined level in grids mode
    /// </summary>
    public SceneBuilder.LevelMem FixedLevel { get; set; }

    #endregion

    #region PivotPoint
    
    public void ApplyPivotPoint(float pivot)
    {
        pivotPointElevation = pivot;
    }

    #endregion
    
    /// <summary>
    /// Consumes the pending request. Without a DBScenesManager, both new lists are null, so the
    /// grids are cleared and the models become null.
    /// </summary>
    private void UpdateModel()
    {
        if (!doesNeedModelUpdate)
            return;
        
        doesNeedModelUpdate = false;

        IReadOnlyList<SceneBuilder.LevelMem> newLevelModel = null;
        IReadOnlyList<SceneBuilder.GridMem> newGridModel = null;
        if (Scene.vimRoot != null && Scene.vimRoot.DBScenesManager != null)
        {
           newLevelModel = Scene.vimRoot.DBScenesManager.OrderedAppliedLevels;
           newGridModel = Scene.vimRoot.DBScenesManager.AppliedGrids;
        }
        
        // FixedLevel is matched again by link id and name in the new list. If nothing matches, it
        // becomes null, and Fixed mode then falls back to the camera-height placement.
        if (newLevelModel != null && FixedLevel != null)
            FixedLevel = newLevelModel.FirstOrDefault(l => l.LinkEntityId.Equals(FixedLevel.LinkEntityId) && l.name == FixedLevel.name);

        // The comparison is by reference. The same list object only refreshes the existing lines,
        // while a different or null list clears both grids before switching.
        if (newGridModel != null && newGridModel == gridModel)
        {
            gridAbove?.UpdateLines();
            gridBelow?.UpdateLines();
        }
        else
        {
            gridAbove?.Clear();
            gridBelow?.Clear();
            
            gridModel = newGridModel;
        }
            
        levelModel = newLevelModel;
    }
    
    /// <summary>
    /// Above is hidden in Below mode, and below is hidden in Above mode. All other modes show both
    /// when visible.
    /// </summary>
    private void ToggleVisibility(bool visible)
    {
        if (!visible)
        {
            gridAbove?.Clear();
            gridBelow?.Clear();
        }

        if(gridContainerAbove!= null)
            gridContainerAbove.gameObject.SetActive(visible && currentMode != GridsIn3DMode.Below);
        if(gridContainerBelow != null)
            gridContainerBelow.gameObject.SetActive(visible && currentMode != GridsIn3DMode.Above);

        canvas.enabled = visible;
    }

    private void UpdateLevelsVisibilityAndHeight()
    {
        var currentElevation = UnityHelpers.Camera3d.transform.position.y;
        
        SceneBuilder.LevelMem levelAbove = null;
        SceneBuilder.LevelMem levelBelow = null;
        
        if (levelModel != null)
        {
            switch (currentMode)
            {
                // Only one grid is used, chosen by whether the fixed level lies higher than the
                // camera.
                case GridsIn3DMode.Fixed when FixedLevel != null:

                    if (FixedLevel.elevation > currentElevation)
                        levelAbove = FixedLevel;
                    else
                        levelBelow = FixedLevel;
                    
                    break;
                // Only the grid on the far side of the pivot from the camera is shown. For
                // example, with pivot 10 and camera at 20, only the first level below 10 is used.
                case GridsIn3DMode.ByCameraAndPoint:
                    var camera = currentElevation > pivotPointElevation;
                    levelAbove = !camera ? levelModel.LastOrDefault(l => l.elevation > pivotPointElevation) : null;
                    levelBelow = camera ? levelModel.FirstOrDefault(l => l.elevation < pivotPointElevation) : null;
                    break;
                default:
                    // Fixed mode with a null FixedLevel also lands here, producing no levels, so
                    // the fallback below handles it.
                    levelAbove = (currentMode == GridsIn3DMode.Above || currentMode == GridsIn3DMode.AboveBelow) ? levelModel.LastOrDefault(l => l.elevation > currentElevation) : null;
                    levelBelow = (currentMode == GridsIn3DMode.Below || currentMode == GridsIn3DMode.AboveBelow) ? levelModel.FirstOrDefault(l => l.elevation < currentElevation) : null;
                    break;
            } 
        }
        
        // When no level lies beyond the pivot, the below grid is drawn at the pivot elevation
        // itself.
        if (currentMode == GridsIn3DMode.ByCameraAndPoint &&
            levelAbove == null && levelBelow == null)
        {
            gridAbove.Clear();
            gridBelow.SetHeight(pivotPointElevation);
            gridBelow.ShowGrids(gridModel);
            return;
        }
            
        // With no level found, the below grid is placed at the camera Y minus the configured
        // camera height.
        if (currentMode == GridsIn3DMode.AboveBelow || currentMode == GridsIn3DMode.Fixed)
        {
            if (levelAbove == null && levelBelow == null)
            {
                gridAbove.Clear();
                
                // woof! camera in level!
                var elevationFix = currentElevation - Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;
                gridBelow.SetHeight(elevationFix);
                gridBelow.ShowGrids(gridModel);
                return;
            }
        }
            
        UpdateGridByLevel(gridAbove, levelAbove);
        UpdateGridByLevel(gridBelow, levelBelow);
    }

    private void UpdateGridByLevel(SceneGrid3d grid, vim.LevelDef levelData)
    {
        if (levelData != null)
        {
            grid.SetHeight(levelData.elevation);
            grid.ShowGrids(gridModel);
        }
        else
            grid.Clear();
    }

    /// <summary>
    /// Get grid data [position and normal] based in input mouse ray
    /// </summary>
    /// <param name="ray"></param>
    /// <returns></returns>
    public GridSnapData? SnapToGrids(Ray ray, Vector3? v1, Vector3? v2, Vector3? v3)
    {
        // The triangle is used only when all three vertices are given. Otherwise both grids
        // receive null.
        TriangleVertices? vertices = null;
        if (v1.HasValue && v2.HasValue && v3.HasValue)
            vertices = new TriangleVertices(){v0 = v1.Value, v1 = v2.Value, v2 = v3.Value };
        var gridAboveSnap = gridAbove.SnapToGrids(ray, 0.01f, 0.008f, vertices, out var distAbove);
        var gridBelowSnap =gridBelow.SnapToGrids(ray, 0.01f, 0.008f, vertices, out var distBelow);

        // Ties go to the above grid.
        return distAbove <= distBelow ? gridAboveSnap : gridBelowSnap;
    }

}
