/*
 * Draws the 2D plan grid: one SceneGrid holds a pooled line mesh for each applied grid, and a
 * screen-space text label at each visible end. MapGrid owns two such grids, green "down" and red
 * "up". The code shown only ever populates the down grid and clears the up grid. FireUpdateRequest
 * only raises a flag. LateUpdate reads that flag while the canvas is enabled and rebuilds the grid
 * at the scene's map clipping level plus 0.1. Every frame after that, each SceneGrid projects its
 * grid ends to the screen, clips them to a fixed UI rectangle and places, flips or recycles their
 * labels.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using JetBrains.Annotations;
using UnityEngine;
using static ralveto.Project.Props5;
using Mathd = System.Math;

public class MapGrid : MonoBehaviour
{
    public static MapGrid Instance => Singleton<MapGrid>.Instance;
    private Transform gridContainerDown;
    private Transform gridContainerUp;
    [SerializeField] private Canvas canvas;
    [SerializeField] private UnityEngine.UI.Text labelPrefab;
    [SerializeField] private GameObject linePrefab;
    private const int defaultPoolSize = 10;

    private SceneGrid downGrid;
    private SceneGrid upGrid;
    private bool doesNeedUpdate;

    /// <summary>
    /// Creates the two containers and both pools before building the SceneGrids, because later Show
    /// and label calls spawn from these pools. The grid then starts hidden.
    /// </summary>
    private void Awake()
    {
        gridContainerDown = new GameObject("Grid container down").transform;
        gridContainerUp = new GameObject("Grid container up").transform;
        labelPrefab.CreatePool(20);
        linePrefab.CreatePool(defaultPoolSize);
        downGrid = new SceneGrid(canvas, Color.green, labelPrefab, linePrefab, gridContainerDown);
        upGrid = new SceneGrid(canvas, Color.red, labelPrefab, linePrefab, gridContainerUp);
        ToggleVisible(false);
    }

    /// <summary>
    /// Call this method to apply recent model changes. We can't detect model changes properly, so just trust the caller,
    /// who knows, if the refresh is needed
    /// </summary>
    public void FireUpdateRequest()
    {
        // The flag is consumed only in LateUpdate, and only while the canvas is enabled, so a
        // request made while the grid is hidden waits until it is shown again.
        doesNeedUpdate = true;
    }

    /// <summary>
    /// Rebuilds only on a pending request and only when visible, placing the down grid 0.1 above
    /// the map clipping level.
    /// </summary>
    private void UpdateModel()
    {
        if (!doesNeedUpdate)
            return;
        
        doesNeedUpdate = false;
        if (canvas.enabled) // grid is visible
            Create(SceneBuilder.Instance.MapClippingLevel + .1f);
    }

    private void ToggleVisible(bool visible)
    {
        gridContainerDown.gameObject.SetActive(visible);
        gridContainerUp.gameObject.SetActive(visible);
        canvas.enabled = visible;
    }

    /// <summary>
    /// Returns without touching any state when no SceneBuilder exists. Otherwise it rebuilds the
    /// down grid from current data, empties the up grid, and shows everything.
    /// </summary>
    public void Create(float downHeight = .0f)
    {
        if (SceneBuilder.Instance == null)
            return;

        downGrid.Show();
        downGrid.SetHeight(downHeight);
        upGrid.Clear();
        ToggleVisible(true);
        
        DisableScreenshot.Call();
    }

    public void Clear()
    {
        upGrid.Clear();
        downGrid.Clear();
        ToggleVisible(false);
    }

    // Update is called once per frame
    private void LateUpdate()
    {
        // Canvas.enabled is the single visibility switch here: ToggleVisible keeps it in step with
        // both containers.
        if (!canvas.enabled)  // grid is invisible
            return;

        UpdateModel();
        
        downGrid.Redraw();
        upGrid.Redraw();
    }

    private void UpdateGridByLevel(SceneGrid grid, [CanBeNull] vim.LevelDef levelData)
    {
        if (levelData != null)
        {
            if (!grid.IsVisible())
                grid.Show();

            grid.SetHeight(levelData.elevation);
        }
        else
        {
            grid.Clear();
        }
    }

    public void SetHeight(float downHeight, float upHeight = 0)
    {
        downGrid.SetHeight(downHeight);
        upGrid.SetHeight(upHeight);
    }
}

/// <summary>
/// Builds and redraws one set of grid lines under its own container, together with their 2D labels.
/// Show must run before Redraw does anything, because IsVisible depends on lines created there.
/// </summary>
public class SceneGrid
{
    /// <summary>
    /// Pairs a pooled line object with the material that receives the on-screen direction in
    /// DrawLineStuff.
    /// </summary>
    private class GridLine
    {
        public GameObject GameObject;
        public Material DashedLineMaterial;
        public void Recycle()
        {
            DashedLineMaterial = null;
            GameObject.Recycle();
            GameObject = null;
        }
    }
    
    private const float xOffset = 10.0f;
    private const float yOffset = 15.0f;
    private IReadOnlyList<SceneBuilder.GridMem> gridData;
    private Rect areaRectBorders;
    private readonly Color color;
    private readonly UnityEngine.UI.Text labelPrefab;
    private readonly Transform gridContainer;
    private readonly Camera MainCamera;
    private readonly Canvas canvas;
    private readonly GameObject linePrefab;
    /// <summary>
    /// Read once when the SceneGrid is constructed, so later changes to MinZoomIn2d are not picked
    /// up. Above this orthographic size, labels are hidden.
    /// </summary>
    private readonly float MinZoom = aux.Singleton<MapGrid3d>.Instance.MinZoomIn2d;

    /// <summary>
    /// Holds two slots per grid: index 2*i for the start and 2*i+1 for the end. A null slot means
    /// no label is currently spawned.
    /// </summary>
    private readonly List<UnityEngine.UI.Text> labels = new List<UnityEngine.UI.Text>();
    private readonly List<GridLine> lines = new List<GridLine>();
    private readonly List<Vector2> intersections = new List<Vector2>();
    /// <summary>
    /// Name of the last grid that got labels during the current pass. A following grid with the
    /// same name gets no labels.
    /// </summary>
    private string LastLabel = string.Empty;
    private static readonly int DirX = Shader.PropertyToID("_dirX");
    private static readonly int DirY = Shader.PropertyToID("_dirY");

    public SceneGrid(Canvas canvas, Color color, UnityEngine.UI.Text labelPrefab, GameObject linePrefab, 
        Transform gridContainer)
    {
        this.canvas = canvas;
        this.color = color;
        this.labelPrefab = labelPrefab;
        this.linePrefab = linePrefab;
        this.gridContainer = gridContainer;

        MainCamera = aux.UnityHelpers.Camera3d;
    }

    /// <summary>
    /// Clears first so that pooled lines and labels from the previous data are returned before new
    /// ones are spawned. With no applied grids, the grid stays empty and IsVisible is false.
    /// </summary>
    public void Show()
    {
        Clear();

        gridData = Scene.vimRoot?.DBScenesManager?.AppliedGrids;
        if (gridData == null)
            return; // no data

        var count = gridData.Count;
        lines.Capacity = count;
        for (var i = 0; i < count; ++i)
        {
            var grd = gridData[i];
            var line = CreateLine(grd.start, grd.end);
            lines.Add(line);
        }

        // Fills the list with nulls so that every index from 0 to 2*count-1 exists. RecycleLabel
        // and SpawnLabelIfNull index into it directly.
        var n = count * 2;
        labels.Capacity = n;
        labels.AddRange(Enumerable.Repeat<UnityEngine.UI.Text>(null, n));
    }

    /// <summary>
    /// Moves only the container's Y. Line vertices sit at local Y 0, so this sets the world height
    /// of every line.
    /// </summary>
    public void SetHeight(float h)
    {
        var pos = gridContainer.position;
        gridContainer.position = new Vector3(pos.x, h, pos.z);
    }

    public bool IsVisible() => lines.Count > 0;
    public void Clear()
    {
        foreach (var line in lines)
            line?.Recycle();
        lines.Clear();
        foreach (var txt in labels)
            if (txt != null)
                txt.gameObject.Recycle();
        labels.Clear();
        gridData = null;
    }

    public void Redraw()
    {
        if (!IsVisible()) return;
        PositionLabels2d();    // take into account user transformation
    }

    /// <summary>
    /// The two vertices keep the grid's X and Z, with Y set to 0. The container's height supplies
    /// the elevation.
    /// </summary>
    private GridLine CreateLine(vim.Vector3 pos1, vim.Vector3 pos2)
    {
        var lineObj = linePrefab.Spawn(gridContainer);
        var mesh = lineObj.GetComponent<MeshFilter>().mesh = new Mesh
        {
            vertices = new[]
            {
                new Vector3(pos1.x, 0, pos1.z),
                new Vector3(pos2.x, 0, pos2.z)
            },
        };
        mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
        // Bounds are recalculated after the vertices are set, so that the renderer culls the line
        // by its real extent.
        mesh.RecalculateBounds();

        var meshRenderer = lineObj.GetComponent<Renderer>();
        foreach (var material in meshRenderer.materials)
            material.color = color;

        return new GridLine { GameObject = lineObj, DashedLineMaterial = meshRenderer.material };
    }

    /// <summary>
    /// Runs every frame. For each grid it projects both ends to the screen, clips the segment to
    /// the label area, and either places labels at the visible ends or recycles them.
    /// </summary>
    public void PositionLabels2d()
    {
        if (gridData == null)
            return;
        
        LastLabel = string.Empty;

        var xMin = aux.UnityHelpers.ui3ScreenWidth - 266f - xOffset;
        var yMin = aux.UnityHelpers.ui3ScreenHeight - 108f - yOffset;
        
        // The rectangle starts at (10, 15). Its width and height are the UI screen size minus 266
        // and 108, minus the offsets.
        areaRectBorders = new Rect(xOffset, yOffset, xMin, yMin);
        
        // When zoomed out past MinZoom, every label is recycled and no projection is done.
        if (MainCamera.orthographicSize > MinZoom)
        {
            for (int i = 0; i < labels.Count; ++i)
                RecycleLabel(i);
            return;
        }

        // Labels are projected at the container's current height, so they line up with the raised
        // lines.
        var camDirOffset = new Vector3(0, gridContainer.position.y, 0f);

        // bottom left
        var bLeft = new Vector2(areaRectBorders.xMin, areaRectBorders.yMin);
        // top left
        var tLeft = new Vector2(areaRectBorders.xMin, areaRectBorders.yMax);
        // bottom right
        var bRight = new Vector2(areaRectBorders.xMax, areaRectBorders.yMin);
        // top right
        var tRight = new Vector2(areaRectBorders.xMax, areaRectBorders.yMax);

        // Length used to push a behind-camera end far off screen. For a 1920x1080 screen it is
        // 3840 pixels.
        var extLineLen = Mathf.Max(Screen.width, Screen.height) * 2;
        
        for (var i = 0; i < gridData.Count; ++i)
        {
            // These are the label slots for this grid's start and end, matching the layout created
            // in Show.
            var indexOf1 = 2 * i;
            var indexOf2 = 2 * i + 1;
            var td = gridData[i];
            var pos1 = td.start.toUnity2();
            var pos2 = td.end.toUnity2();
            
            pos1.y = 0f;
            pos2.y = 0f;            
            
            var adopted1 = pos1 + camDirOffset;
            var adopted2 = pos2 + camDirOffset;
            
            var screenPos1 = MainCamera.WorldToScreenPoint(adopted1);
            var screenPos2 = MainCamera.WorldToScreenPoint(adopted2);

            // 'z' screen component of position is negative (object is behind camera)
            if (screenPos1.z < 0f && screenPos2.z < 0f)
            {
                RecycleLabel(indexOf1);
                RecycleLabel(indexOf2);
                continue;
            }

            // position convert
            Vector2 pos1Ext;
            Vector2 pos2Ext;

            // check projection
            if (screenPos1.z > 0f && screenPos2.z < 0f)
            {
                // Only one end is in front of the camera. That end's screen point is kept, and the
                // other end is replaced by a point extLineLen away, in the direction from the
                // behind end's projection toward the visible one.
                pos1Ext = screenPos1;
                pos2Ext = pos1Ext + ((Vector2)(screenPos1 - screenPos2)).normalized * extLineLen;
            }
            else if (screenPos2.z > 0f && screenPos1.z < 0f)
            {
                pos2Ext = screenPos2;
                pos1Ext = pos2Ext + ((Vector2)(screenPos2 - screenPos1)).normalized * extLineLen;
            }
            else
            {
                pos1Ext = screenPos1;
                pos2Ext = screenPos2;
            }

            var pos11 = aux.UnityHelpers.AdoptCameraToUI(pos1Ext);
            var pos22 = aux.UnityHelpers.AdoptCameraToUI(pos2Ext);

            // Containment is tested after converting to UI coordinates, the same space as
            // areaRectBorders.
            var isPoint1Inside = areaRectBorders.Contains(pos11);
            var isPoint2Inside = areaRectBorders.Contains(pos22);

            var atLeastOneInside = isPoint1Inside || isPoint2Inside;

            // if both points are inside
            if (isPoint1Inside & isPoint2Inside)
            {
                DrawLineStuff(pos11, pos22, false, false, i, 24);
            }
            else
            {
                // The left and bottom edges are always tested. Right and top are tested only until
                // two hits are found, since a segment can cross a rectangle at most twice.
                intersections.Clear();

                if (Intersection(bLeft, tLeft, pos11, pos22, out var intersection))
                    intersections.Add(intersection);

                if (Intersection(bLeft, bRight, pos11, pos22, out intersection))
                    intersections.Add(intersection);

                if (intersections.Count < 2 && Intersection(bRight, tRight, pos11, pos22, out intersection))
                    intersections.Add(intersection);

                if (intersections.Count < 2 && Intersection(tLeft, tRight, pos11, pos22, out intersection))
                    intersections.Add(intersection);

                if (intersections.Count != 0)
                {
                    if (intersections.Count == 1 && atLeastOneInside)
                    {
                        if (!isPoint1Inside)
                            DrawLineStuff(intersections[0], pos22, true, false, i, 24);
                        else
                            DrawLineStuff(pos11, intersections[0], false, true, i, 24);
                    }
                    else if (intersections.Count == 2 && (!isPoint1Inside && !isPoint2Inside))
                    {
                        // Both ends are outside, but the segment passes through the area. It is
                        // drawn between the two crossings, and the flag is set so that the labels
                        // below are kept.
                        atLeastOneInside = true;
                        DrawLineStuff(intersections[0], intersections[1], true, true, i, 24);
                    }
                }
            }

            // No end is inside and no crossing was drawn, so both of this grid's labels are
            // returned to the pool.
            if (!atLeastOneInside)
            {
                RecycleLabel(indexOf1);
                RecycleLabel(indexOf2);
            }
        }
    }

    /// <summary>
    /// Sends the normalized on-screen direction, from pos2 toward pos1, to the line material
    /// through _dirX and _dirY. It then labels both ends, with each label facing away from the
    /// other end.
    /// </summary>
    private void DrawLineStuff(Vector2 pos1, Vector2 pos2, bool atEdge1, bool atEdge2, int i, int fontSize)
    {

        var dirNorm = (pos1 - pos2).normalized;
        var lineObj = lines[i];
        if (lineObj != null)
        {
            var mat = lineObj.DashedLineMaterial;

            mat.SetFloat(DirX, dirNorm.x);
            mat.SetFloat(DirY, dirNorm.y);
        }

        var lvl = gridData[i].name;
        // Consecutive grids with the same name share one label pair. For the second grid, both
        // labels are recycled instead.
        if (LastLabel != lvl)
        {
            DrawLabel2D(pos1, dirNorm, atEdge1, fontSize, 2 * i);
            DrawLabel2D(pos2, -dirNorm, atEdge2, fontSize, 2 * i + 1);
            LastLabel = lvl;
        }
        else
        {
            RecycleLabel(2 * i);
            RecycleLabel(2 * i + 1);
        }
    }

    private void RecycleLabel(int i)
    {
        if (labels[i] == null)
            return;

        labels[i].Recycle();
        labels[i] = null;
    }

    /// <summary>
    /// Spawns on demand from the pool. Slot i belongs to grid floor(i/2), so slot 5 takes the name
    /// of grid 2.
    /// </summary>
    private void SpawnLabelIfNull(int i)
    {
        if (labels[i] != null)
            return;

        var lbl = labelPrefab.Spawn(canvas.transform);
        lbl.text = gridData[Mathf.FloorToInt(i / 2f)].name;
        lbl.color = color;

        labels[i] = lbl;
    }

    private void DrawLabel2D(Vector2 screenPos, Vector2 dirNorm, bool atEdge, int fontSize, int indx)
    {
        SpawnLabelIfNull(indx);

        var txt = labels[indx];
        // The sign of dir.x + dir.y picks the text anchor. For example, (0.6, 0.8) gives 1.4,
        // which puts an interior end at LowerLeft. An end clipped at the area edge gets the
        // opposite anchor, so the text stays inside.
        var body = Vector2.Dot(Vector2.one, dirNorm);
        if (!atEdge)
        {
            if (body > 0)
                txt.alignment = TextAnchor.LowerLeft;
            else
                txt.alignment = TextAnchor.LowerRight;
        }
        else if (body > 0)
            txt.alignment = TextAnchor.LowerRight;
        else
            txt.alignment = TextAnchor.LowerLeft;

        txt.rectTransform.anchoredPosition = screenPos;
        txt.fontSize = Mathf.CeilToInt(fontSize);
    }

    /// <summary>
    /// Intersects the two infinite lines using 2x2 determinants, then accepts the point only if it
    /// lies within both segments' bounding boxes. Example: edge (0,0)-(0,10) against (-5,5)-(5,5)
    /// gives denominator -100, tmp1 0 and tmp2 -50, which yields x 0 and y 5. A zero denominator
    /// means the lines are parallel or collinear, and the result is false.
    /// </summary>
    private bool Intersection(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out Vector2 intersection)
    {
        intersection = Vector2.zero;

        double denominator = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);
        if (denominator == 0)
            return false;

        double tmp1 = a1.x * a2.y - a1.y * a2.x;
        double tmp2 = b1.x * b2.y - b1.y * b2.x;

        var xDouble = ((b1.x - b2.x) * tmp1 - (a1.x - a2.x) * tmp2) / denominator;
        var yDouble = ((b1.y - b2.y) * tmp1 - (a1.y - a2.y) * tmp2) / denominator;

        intersection = new Vector2((float)xDouble, (float)yDouble);

        // The small slack keeps hits exactly on an edge or a corner, where float rounding can land
        // just outside the range.
        const float tolerance = 0.0001f;

        return xDouble >= Mathd.Min(a1.x, a2.x) - tolerance && xDouble <= Mathd.Max(a1.x, a2.x) + tolerance &&
               xDouble >= Mathd.Min(b1.x, b2.x) - tolerance && xDouble <= Mathd.Max(b1.x, b2.x) + tolerance &&
               yDouble >= Mathd.Min(a1.y, a2.y) - tolerance && yDouble <= Mathd.Max(a1.y, a2.y) + tolerance &&
               yDouble >= Mathd.Min(b1.y, b2.y) - tolerance && yDouble <= Mathd.Max(b1.y, b2.y) + tolerance;
    }

}
