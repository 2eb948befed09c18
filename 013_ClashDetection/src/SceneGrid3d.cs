/*
 * Draws a set of grid lines as flat two-point meshes under a container whose height is the grid
 * elevation, places two name labels per grid on a canvas, and snaps pointer rays to those grids.
 * ShowGrids builds one line per grid and reserves label slots 2i and 2i+1 for grid i, so lines,
 * labels and gridData stay index-aligned until Clear recycles everything. Each Redraw calls
 * PositionLabels, which clips every segment against the camera's safe-area side planes. It passes
 * the visible endpoints or edge crossings to DrawLineLabels, which filters duplicates and
 * camera-collinear labels before DrawLabel3D spawns, aligns, scales and places each one.
 * SnapToGrids tries triangle-to-grid snapping, then cached grid intersections, then the nearest
 * grid line, returning the first stage that finds a match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using settings;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

public class SceneGrid3d
{
    /// <summary>
    /// These settings are copied from the MapGrid3d singleton by field initializers, so each
    /// instance keeps the values present when it was constructed.
    /// </summary>
    private readonly bool EnableHorizontalVisibilityReduce = MapGrid3d.Instance.EnableHorizontalVisibilityReduce;

    private readonly float
        AbsoluteDistanceThreshold =
            Singleton<MapGrid3d>.Instance.AbsoluteDistanceThreshold; // 3d grids visibility distance

    /// <summary>
    /// Extra range granted when looking straight down; for example, an absolute threshold of 1000
    /// and a horizontal one of 400 give 600 here.
    /// </summary>
    private float AdditionalVerticalDistanceThreshold => AbsoluteDistanceThreshold - HorizontalDistanceThreshold;

    private readonly bool
        EnableCollinearToCamera =
            MapGrid3d.Instance
                .EnableCollinearToCamera; // hide label facing the camera directly (e.g. would occlude other labels)

    private readonly float CollinearToCameraFactor = MapGrid3d.Instance.CollinearToCameraFactor;

    private readonly float
        HorizontalDistanceThreshold = MapGrid3d.Instance.HorizontalDistanceThreshold; // full visibility distance

    private readonly float scaleFactor = MapGrid3d.Instance.scaleFactor;
    private readonly float visibleFontSize = MapGrid3d.Instance.visibleFontSize;
    private readonly float linearFactor = MapGrid3d.Instance.linearFactor;
    private readonly List<Text> labels = new List<Text>();
    private readonly List<GridLine> lines = new List<GridLine>();
    /// <summary>
    /// Capacity 2 because PositionLabels keeps at most two frustum-plane crossings per segment.
    /// </summary>
    private readonly List<Intersection> intersections3d = new List<Intersection>(2);

    /// <summary>
    /// Index-aligned with lines; labels uses two slots per entry.
    /// </summary>
    private IReadOnlyList<SceneBuilder.GridMem> gridData;
    private readonly Color color;
    private readonly Text labelPrefab;
    private readonly Transform gridContainer;
    private readonly Camera MainCamera;
    private readonly Canvas canvas;
    private readonly GameObject linePrefab;
    /// <summary>
    /// Name of the last grid that showed a label in the current PositionLabels pass; UpdateContext
    /// resets it at the start of each pass.
    /// </summary>
    private string LastLabelName;

    public SceneGrid3d(Canvas canvas, Color color, Text labelPrefab, GameObject linePrefab, Transform gridContainer)
    {
        (this.canvas, this.color, this.labelPrefab, this.linePrefab, this.gridContainer)
            = (canvas, color, labelPrefab, linePrefab, gridContainer);

        // The 3D camera is captured once here and used for all later projections.
        MainCamera = UnityHelpers.Camera3d;
    }

    /// <summary>
    /// Shader property ids for the dashed-line material's screen-space direction, written in
    /// DrawLineLabels.
    /// </summary>
    private static readonly int DirX = Shader.PropertyToID("_dirX");
    private static readonly int DirY = Shader.PropertyToID("_dirY");

    /// <summary>
    /// Only the container's y changes; label placement and snapping read gridContainer.position.y
    /// as the grid elevation, so they follow this height.
    /// </summary>
    public void SetHeight(float h)
    {
        var v = gridContainer.position;
        gridContainer.position = new Vector3(v.x, h, v.z);
    }

    public void UpdateLines()
    {
        // Relies on lines holding one entry per gridData entry, as Create builds them.
        if (!HasVisibleGrids()) return;
        for (int i = 0, cnt = gridData.Count; i < cnt; i++)
        {
            var gridMem = gridData[i];
            var line = lines[i];
            UpdateGeometry(gridMem.start, gridMem.end, line.GameObject);
        }
    }

    public void ShowGrids(IReadOnlyList<SceneBuilder.GridMem> grids)
    {
        // A second call is ignored while grids are active and built; if the container is inactive,
        // existing lines are cleared and rebuilt from the new list.
        if (HasVisibleGrids()) return;
        Clear();
        Create(grids);
    }

    private void Create(IReadOnlyList<SceneBuilder.GridMem> grids)
    {
        // gridData is stored even when null; lines then stay empty, so HasVisibleGrids is false
        // and later updates do nothing.
        gridData = grids;
        if (gridData == null) return;

        int count = gridData.Count;
        lines.Capacity = count;

        for (var index = 0; index < count; index++)
        {
            var gridMem = gridData[index];
            var line = CreateLine(gridMem.start, gridMem.end);
            lines.Add(line);
        }

        // Two null slots per grid, one for each end label; labels are spawned only when first
        // needed, by SpawnLabelIfNull.
        int labelsCount = count * 2;
        labels.Capacity = labelsCount;
        labels.AddRange(Enumerable.Repeat<Text>(null, labelsCount));
    }

    private bool HasVisibleGrids() => gridContainer.gameObject.activeSelf && lines.Count > 0;

    public void Clear()
    {
        foreach (var e in lines) e?.Recycle();
        lines.Clear();

        foreach (var e in labels)
            if (e != null)
                e.gameObject.Recycle();
        labels.Clear();

        // With gridData null, PositionLabels and SnapToGrids return early.
        gridData = null;
    }

    public void Redraw()
    {
        if (HasVisibleGrids())
            PositionLabels();
    }

    private GridLine CreateLine(vim.Vector3 pos1, vim.Vector3 pos2)
    {
        var gridLine = linePrefab.Spawn(gridContainer);
        UpdateGeometry(pos1, pos2, gridLine);
        var rend = gridLine.GetComponent<Renderer>();

        // Renderer.materials gives this renderer its own material instances, so the per-line color
        // and dash direction set later do not leak into other lines.
        foreach (var m in rend.materials)
            m.color = color;

        return new GridLine
        {
            GameObject = gridLine,
            DashedLineMaterial = rend.materials.FirstOrDefault(m => m.name.Contains("DashedLine"))
        };
    }

    private const string GridLineMeshName = "SceneGrid3dLine";

    private static void UpdateGeometry(vim.Vector3 pos1, vim.Vector3 pos2, GameObject lineObject)
    {
        var meshFilter = lineObject.GetComponent<MeshFilter>();
        var mesh = meshFilter.sharedMesh;
        // A mesh is reused only if it was created here, identified by name; any other mesh, such
        // as the prefab's shared one, is replaced instead of edited in place.
        if (mesh == null || mesh.name != GridLineMeshName)
        {
            mesh = new Mesh { name = GridLineMeshName };
            meshFilter.mesh = mesh;
        }
        else
        {
            mesh.Clear();
        }
        // Vertices are flattened to y 0 in local space; the height comes from the container's
        // position.
        mesh.vertices = new[]
        {
            new UnityEngine.Vector3(pos1.x, 0.0f, pos1.z),
            new UnityEngine.Vector3(pos2.x, 0.0f, pos2.z),
        };
        // Two indices with Lines topology draw a single segment.
        mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
        // Bounds are recalculated so culling matches the new endpoints.
        mesh.RecalculateBounds();
    }

    private void PositionLabels()
    {
        if (gridData == null) return;

        var safeArea = LSingleton<CameraArea>.Instance.GetCurrentRectInScreen_BottomY0(!VRManager.VRForced);

        // The safe area is inset by xOffset on both sides and by yOffset at the top; for example,
        // a 1920x1080 rect at the origin becomes x 5 to 1915 and y 0 to 1077.
        var safeScreen3D = new Rect
        (
            safeArea.x + xOffset,
            safeArea.y,
            safeArea.width - 2 * xOffset,
            safeArea.height - yOffset
        );

        var offsetUp = new Vector3(0, gridContainer.position.y, 0);

        var camT = MainCamera.transform;
        CameraPosition = camT.position;
        var rotation = camT.rotation;

        var right = camT.right;
        var up = camT.up;

        float visibleDistance =
            Math.Min(AbsoluteDistanceThreshold, Singleton<SettingsService>.Instance.CurrentSettings.VisibilityDistance);

        // Opposite safe-rect corners at depth 100, converted to world space, give points on the
        // left/bottom and right/top frustum side planes.
        var screenPoint1 = new Vector3(safeScreen3D.xMin, safeScreen3D.yMin, 100f);
        var screenPoint2 = new Vector3(safeScreen3D.xMax, safeScreen3D.yMax, 100f);
        screenPoint1 = UnityHelpers.AdoptScreenToCamera(screenPoint1);
        screenPoint2 = UnityHelpers.AdoptScreenToCamera(screenPoint2);

        var isctPoint1 = MainCamera.ScreenToWorldPoint(screenPoint1);
        var isctPoint2 = MainCamera.ScreenToWorldPoint(screenPoint2);

        // Each normal is the cross product of a corner ray with the camera up or right axis,
        // defining a plane through the camera; a point is inside when its dot products are bottom
        // >= 0, top <= 0, left <= 0 and right >= 0.
        var leftNormal = Vector3.Cross(isctPoint1 - CameraPosition, up).normalized;
        var bottomNormal = Vector3.Cross(isctPoint1 - CameraPosition, right).normalized;

        var rightNormal = Vector3.Cross(isctPoint2 - CameraPosition, up).normalized;
        var topNormal = Vector3.Cross(isctPoint2 - CameraPosition, right).normalized;

        // UpdateContext must run before any labels are drawn, because it resets duplicate tracking
        // and chooses the scaling and smoothing mode for this pass.
        UpdateContext();

        for (var gridIndex = 0; gridIndex < gridData.Count; gridIndex++)
        {
            var index = gridIndex * 2;
            var index2 = gridIndex * 2 + 1;

            var gridMem = gridData[gridIndex];

            var u3start = gridMem.start.toUnity2();
            var u3end = gridMem.end.toUnity2();
            // Grid y is dropped and the container height added, so labels sit at the current
            // elevation.
            u3start.y = 0;
            u3end.y = 0;

            var worldPos1 = u3start + offsetUp;
            var worldPos2 = u3end + offsetUp;

            float dist1 = (worldPos1 - CameraPosition).magnitude;
            float dist2 = (worldPos2 - CameraPosition).magnitude;

            // Both ends beyond the smaller of the absolute threshold and the user's visibility
            // setting hide the grid's labels, even if the middle of the segment passes closer.
            if (dist1 > visibleDistance && dist2 > visibleDistance)
            {
                RecycleLabel(index);
                RecycleLabel(index2);
                continue;
            }

            var screenPos1 = MainCamera.WorldToScreenPoint(worldPos1);
            var screenPos2 = MainCamera.WorldToScreenPoint(worldPos2);
            // Screen-space direction from start to end; its z is dropped when passed on as a
            // Vector2 for the shader and label alignment.
            var worldDirNorm = (screenPos2 - screenPos1).normalized;

            if (VRManager.VRForced)
            {
                // In VR, labels go at the raw endpoints without frustum clipping.
                DrawLineLabels(worldPos1, worldPos2, Side.None, Side.None, gridIndex, rotation, worldDirNorm);
            }
            else
            {
                // Negative screen z means behind the camera; both ends behind hides both labels.
                if (screenPos1.z < 0 && screenPos2.z < 0)
                {
                    RecycleLabel(index);
                    RecycleLabel(index2);
                }
                else
                {
                    var line1_cam = worldPos1 - CameraPosition;
                    var line2_cam = worldPos2 - CameraPosition;

                    bool worldPos1InScreen =
                        Vector3.Dot(line1_cam, bottomNormal) >= 0 &&
                        Vector3.Dot(line1_cam, topNormal) <= 0 &&
                        Vector3.Dot(line1_cam, leftNormal) <= 0 &&
                        Vector3.Dot(line1_cam, rightNormal) >= 0;
                    bool worldPos2InScreen =
                        Vector3.Dot(line2_cam, bottomNormal) >= 0 &&
                        Vector3.Dot(line2_cam, topNormal) <= 0 &&
                        Vector3.Dot(line2_cam, leftNormal) <= 0 &&
                        Vector3.Dot(line2_cam, rightNormal) >= 0;

                    // Starts true if either end is inside; the branches below overwrite it, and if
                    // it ends false both labels are recycled.
                    bool p1InScreen = worldPos1InScreen | worldPos2InScreen;

                    if (worldPos1InScreen && worldPos2InScreen)
                    {
                        DrawLineLabels(worldPos1, worldPos2, Side.None, Side.None, gridIndex, rotation, worldDirNorm);
                    }
                    else
                    {
                        // The segment is intersected with each side plane, with left and bottom
                        // passing through isctPoint1 and right and top through isctPoint2. A hit
                        // is kept only if it lies within the perpendicular pair of planes, and
                        // right and top are tried only while fewer than two hits exist.
                        intersections3d.Clear();
                        var ray_dir = (worldPos2 - worldPos1);

                        if (Isct3d(worldPos1, ray_dir, isctPoint1, leftNormal, CameraPosition, out var isct3d))
                        {
                            var d = isct3d - CameraPosition;
                            bool isInScreen = Vector3.Dot(d, bottomNormal) >= 0 && Vector3.Dot(d, topNormal) <= 0;
                            if (isInScreen)
                                intersections3d.Add(new Intersection(isct3d, Side.Left));
                        }

                        if (Isct3d(worldPos1, ray_dir, isctPoint1, bottomNormal, CameraPosition, out isct3d))
                        {
                            var d = isct3d - CameraPosition;
                            bool isInScreen = Vector3.Dot(d, leftNormal) <= 0 && Vector3.Dot(d, rightNormal) >= 0;
                            if (isInScreen)
                                intersections3d.Add(new Intersection(isct3d, Side.Bottom));
                        }

                        if (intersections3d.Count < 2)
                        {
                            if (Isct3d(worldPos1, ray_dir, isctPoint2, rightNormal, CameraPosition, out isct3d))
                            {
                                var d = isct3d - CameraPosition;
                                bool isInScreen = Vector3.Dot(d, bottomNormal) >= 0 && Vector3.Dot(d, topNormal) <= 0;
                                if (isInScreen)
                                    intersections3d.Add(new Intersection(isct3d, Side.Right));
                            }
                        }

                        if (intersections3d.Count < 2)
                        {
                            if (Isct3d(worldPos1, ray_dir, isctPoint2, topNormal, CameraPosition, out isct3d))
                            {
                                var d = isct3d - CameraPosition;
                                bool isInScreen = Vector3.Dot(d, leftNormal) <= 0 && Vector3.Dot(d, rightNormal) >= 0;
                                if (isInScreen)
                                    intersections3d.Add(new Intersection(isct3d, Side.Top));
                            }
                        }

                        if (intersections3d.Count == 0)
                        {
                            p1InScreen = false;
                        }
                        else
                        {
                            // With one crossing and one end inside, labels go at the inside end
                            // and at the crossing, and the crossing is tagged with its screen
                            // edge.
                            if (intersections3d.Count == 1 && (worldPos1InScreen || worldPos2InScreen))
                            {
                                if (!worldPos1InScreen)
                                {
                                    var isct = intersections3d[0];
                                    DrawLineLabels(isct.point, worldPos2, isct.side, Side.None, gridIndex, rotation,
                                        worldDirNorm);
                                }
                                else
                                {
                                    var isct = intersections3d[0];
                                    DrawLineLabels(worldPos1, isct.point, Side.None, isct.side, gridIndex, rotation,
                                        worldDirNorm);
                                }
                            }
                            else if (intersections3d.Count == 2)
                            {
                                var isct1 = intersections3d[0];
                                var isct2 = intersections3d[1];
                                // The crossing nearer worldPos1 comes first, so the pos1-to-pos2
                                // order matches worldDirNorm.
                                if ((isct1.point - worldPos1).sqrMagnitude > (isct2.point - worldPos1).sqrMagnitude)
                                    (isct1, isct2) = (isct2, isct1);

                                p1InScreen = true;
                                DrawLineLabels(isct1.point, isct2.point, isct1.side, isct2.side, gridIndex, rotation,
                                    worldDirNorm);
                            }
                            else
                            {
                                // Reached with a single crossing while neither end is inside, for
                                // example when the segment grazes a corner; both labels are
                                // hidden.
                                p1InScreen = false;
                            }
                        }
                    }

                    if (!p1InScreen)
                    {
                        RecycleLabel(index);
                        RecycleLabel(index2);
                    }
                }
            }
        }
    }

    private void UpdateContext()
    {
        LastLabelName = string.Empty;
        // Uses the camera's distance from the world origin. Above 300000 labels scale linearly and
        // the edge smoothing factor is 0.1. Between 30000 and 300000 the factor is 1.1 - l/300000,
        // so 150000 gives 0.6. Below that it is 1, meaning labels jump straight to the new
        // position. Both formula ends meet the constants, with 1.0 at 30000 and 0.1 at 300000.
        var l = CameraPosition.magnitude;
        UseLinearLabelScaling = l > 300_000;
        UseSmoothingAtEdges = l > 30_000;
        SmoothingAtEdgesFactor =
            UseLinearLabelScaling
                ? .1f
                : UseSmoothingAtEdges
                    ? 1.1f - l / 300_000
                    : 1;
    }

    private float SmoothingAtEdgesFactor;
    private Vector3 CameraPosition;
    private bool UseLinearLabelScaling, UseSmoothingAtEdges;
    private enum Side { None, Left, Right, Top, Bottom }
    /// <summary>
    /// Pixel insets applied to the safe area in PositionLabels.
    /// </summary>
    private const float xOffset = 5f, yOffset = 3f;
    /// <summary>
    /// Finds where the segment starting at linePoint with full extent lineDirection crosses a
    /// plane. It fails when the segment is nearly parallel to the plane (|cos| &lt; 0.001), when
    /// the hit is at or before linePoint, or when it lies past the segment end. The cameraPos terms
    /// cancel, leaving dot(n, planePoint - linePoint) / dot(n, dir). Example: linePoint (0,0,0),
    /// lineDirection (10,0,0), and a plane through (4,0,0) with normal (1,0,0) give distance 4 and
    /// hit (4,0,0).
    /// </summary>
    private static bool Isct3d(Vector3 linePoint, Vector3 lineDirection, Vector3 planePoint, Vector3 planeNormal, Vector3 cameraPos, out Vector3 intersection)
    {
        var lineDir = lineDirection.normalized;
        intersection = Vector3.zero;

        if (Math.Abs(Vector3.Dot(lineDir, planeNormal)) < 0.001)
            return false;

        var distance = (Vector3.Dot(planeNormal, planePoint - cameraPos)
                        - Vector3.Dot(planeNormal, linePoint - cameraPos)) / Vector3.Dot(planeNormal, lineDir);

        if (distance <= 0)
            return false;

        var d = lineDir * distance;

        if (d.sqrMagnitude > lineDirection.sqrMagnitude)
            return false;

        intersection = linePoint + d;
        return true;
    }

    /// <param name="screenDirNorm">pointing from pos1 to pos2</param>
    private void DrawLineLabels(Vector3 pos1, Vector3 pos2, Side edge1, Side edge2, int gridIndex, Quaternion rotation,
        Vector2 screenDirNorm)
    {
        var lineDirNorm = (pos2 - pos1).normalized;

        var l = lines[gridIndex];
        if (l != null)
        {
            // Sets this line's dash direction in screen space from the visible portion's
            // direction.
            var mat = l.DashedLineMaterial;
            mat.SetFloat(DirX, screenDirNorm.x);
            mat.SetFloat(DirY, screenDirNorm.y);
        }

        var labelName = gridData[gridIndex].name;
        // When consecutive grids in gridData share a name, the later one shows no labels, as long
        // as the earlier one showed at least one.
        var sameLabel = LastLabelName == labelName;

        var i = gridIndex * 2;

        var showLabel1 = !sameLabel;
        var showLabel2 = !sameLabel;

        var c1_line = pos1 - CameraPosition;
        var c2_line = pos2 - CameraPosition;

        if (!sameLabel && EnableCollinearToCamera)
        {
            // inter1is1 means both ends are real endpoints inside the screen. In that case only
            // the farther end is tested, since showLast is true when pos1 is nearer and then c2 is
            // checked. Otherwise only ends that are not edge crossings are tested.
            bool inter1is1 = edge1 == Side.None && edge2 == Side.None;

            bool showLast = c1_line.sqrMagnitude < c2_line.sqrMagnitude;

            bool c1 = inter1is1 ? !showLast : edge1 == Side.None;
            bool c2 = inter1is1 ? showLast : edge2 == Side.None;

            // hide label facing the camera directly (e.g. would occlude other labels)
            if (c1)
                showLabel1 &= Math.Abs(Vector3.Dot(c1_line.normalized, lineDirNorm)) < CollinearToCameraFactor;
            if (c2)
                showLabel2 &= Math.Abs(Vector3.Dot(c2_line.normalized, lineDirNorm)) < CollinearToCameraFactor;
        }

        if (showLabel1) DrawLabel3D(pos1, screenDirNorm, edge1, i, rotation);
        else RecycleLabel(i);

        // The end label gets the reversed direction, so both labels orient toward the line's
        // interior.
        if (showLabel2) DrawLabel3D(pos2, -screenDirNorm, edge2, i + 1, rotation);
        else RecycleLabel(i + 1);

        if (showLabel1 | showLabel2)
        {
            // Updated only when something was shown, so a hidden grid does not suppress the next
            // grid with the same name.
            LastLabelName = labelName;
        }
    }

    private void RecycleLabel(int i)
    {
        var t = labels[i];
        if (t == null) return;
        // Zero scale before recycling keeps a reused label invisible until DrawLabel3D sets its
        // scale.
        t.transform.localScale = Vector3.zero;
        t.Recycle();
        labels[i] = null;
    }

    /// <summary>
    /// Returns true only when it spawns a label; the text comes from grid floor(i/2), so slots 6
    /// and 7 both read grid 3.
    /// </summary>
    private bool SpawnLabelIfNull(int i)
    {
        if (labels[i] != null) return false;
        var text = labelPrefab.Spawn(canvas.transform);
        text.text = gridData[Mathf.FloorToInt(i / 2f)].name;
        text.color = color;
        labels[i] = text;
        return true;
    }

    private void DrawLabel3D(Vector3 worldPos, Vector2 screenDirNorm, Side atEdge, int indx, Quaternion rotation)
    {
        var c2_line = worldPos - CameraPosition;
        var lineDirNorm = c2_line.normalized;
        float distance = c2_line.magnitude;

        if (EnableHorizontalVisibilityReduce)
        {
            // The range grows with how steeply the camera looks down at the point; for example,
            // with 400 horizontal and 600 additional at 60 degrees from straight down (cos 0.5),
            // the threshold is 700.
            var distThreshold = HorizontalDistanceThreshold +
                                AdditionalVerticalDistanceThreshold * Math.Abs(Vector3.Dot(lineDirNorm, Vector3.down));

            if (distance > distThreshold)
            {
                RecycleLabel(indx);
                return;
            }
        }

        var spawned = false;
        spawned |= SpawnLabelIfNull(indx);

        var label = labels[indx];
        // The sign of the screen direction's x picks left or right anchoring; Left and Right edges
        // anchor fixed, and Top uses upper anchors.
        var dotX = Vector2.Dot(Vector2.right, screenDirNorm);
        label.alignment = atEdge switch
        {
            Side.Left => TextAnchor.LowerLeft,
            Side.Right => TextAnchor.LowerRight,
            Side.Top => dotX < 0f ? TextAnchor.UpperLeft : TextAnchor.UpperRight,
            _ => dotX < 0f ? TextAnchor.LowerLeft : TextAnchor.LowerRight,
        };

        var go = label.rectTransform;
        go.rotation = rotation;

        Vector3 scale;

        if (UseLinearLabelScaling)
        {
            // Linear mode makes the world scale proportional to the camera distance.
            scale = Vector3.one * (linearFactor *
                                   distance *
                                   UnityHelpers.ui3Scale);
        }
        else
        {
            // scale the font differently depending on the distance
            var screenPos = MainCamera.WorldToScreenPoint(worldPos);
            // Measures the world size of visibleFontSize pixels at the label's depth, so the label
            // keeps roughly the same on-screen size.
            var offsetScreenPos = new Vector3(screenPos.x, screenPos.y + visibleFontSize, screenPos.z);
            var gridPointVisibleSize = MainCamera.ScreenToWorldPoint(offsetScreenPos) - worldPos;
            scale = scaleFactor *
                    gridPointVisibleSize.magnitude *
                    Vector3.one *
                    UnityHelpers.ui3Scale;
        }

        // Scale is halved or quartered for downscaled render resolutions.
        var res = SettingsService.Instance.CurrentSettings.RenderResolution;
        scale *= res switch
        {
            RenderResolutionEnum.DownScale2x => 1f / 2f,
            RenderResolutionEnum.DownScale4x => 1f / 4f,
            _ => 1
        };

        label.transform.localScale = scale;

        if (atEdge != Side.None && !spawned)
        {
            // Existing edge labels ease toward the new crossing; for example, a factor of 0.6
            // moves 60% of the way each pass, while new labels and endpoint labels jump.
            go.position = (1 - SmoothingAtEdgesFactor) * go.position + SmoothingAtEdgesFactor * worldPos;
        }
        else
        {
            go.position = worldPos;
        }
    }

    /// <summary>
    /// Returns null when nothing snaps, with minDistance left at float.MaxValue. A candidate counts
    /// only if its gap is smaller than its distance from the ray origin times pointKff or edgeKff;
    /// for example, 50 units away with edgeKff 0.02 allows a gap up to 1.
    /// </summary>
    public GridSnapData? SnapToGrids(Ray ray, float pointKff, float edgeKff, TriangleVertices? triangle,
        out float minDistance)
    {
        minDistance = float.MaxValue;
        if (gridData == null || !gridData.Any()) return default;
        var context = new SnapContext() { gridElevation = gridContainer.position.y };
        Vector3 rayOrigin = ray.origin;
        // A second point 100 units along the ray gives the helpers the two points they need to
        // define the ray.
        var rayPoint1 = ray.origin + ray.direction * 100;
        SceneBuilder.GridMem snapGridMem = default;
        Vector3? minPoint = default;

        // Stage 1 runs only when a triangle is supplied and returns as soon as any grid passes.
        if (triangle is { } verts)
        {
            foreach (var gridLine in gridData)
            {
                var distance = DistanceToTriangle(gridLine, rayOrigin, rayPoint1, verts, out var pointOnRay,
                    out var pointOnGrid, ref context);
                var pointToRayDist = (rayOrigin - pointOnRay).magnitude * pointKff;
                if (distance < pointToRayDist && distance < minDistance)
                {
                    minDistance = distance;
                    snapGridMem = gridLine;
                    minPoint = pointOnGrid;
                }
            }
        }

        if (minPoint != null)
        {
            return new GridSnapData
            {
                Pos = minPoint.Value,
                GridName1 = snapGridMem.name,
                GridDir1 = (snapGridMem.end - snapGridMem.start).toUnity2(),
                isSnappedToTriangleVsGridLinePoint = true
            };
        }

        // Each stage starts its own minimum.
        minDistance = float.MaxValue;

        // Stage 2 uses cached grid-pair intersections; each 2D point maps to x and z at the grid
        // elevation and must project onto the ray.
        var intersections = SceneBuilder.Instance?.getProjectGridsIntersectionCache();
        if (intersections != null && intersections.Any())
        {
            SceneBuilder.GridIntersection snapGridIntersection = null;
            foreach (var igm in intersections)
            {
                var sp = igm.Intersection;
                var point = new Vector3(sp.x, context.gridElevation, sp.y);
                float distToProject = (ray.origin - point).magnitude * pointKff;
                var pointInRay = TrianglesHelper.NearestPointInRay(point, rayOrigin, rayPoint1, out bool isInRay);
                float distToRay = (pointInRay - point).magnitude;
                if (isInRay && distToRay < distToProject && distToRay < minDistance)
                {
                    minDistance = distToRay;
                    minPoint = point;
                    snapGridIntersection = igm;
                }
            }

            if (minPoint != null)
            {
                return new GridSnapData
                {
                    Pos = minPoint.Value,
                    GridDir1 = snapGridIntersection.GridDir1,
                    GridDir2 = snapGridIntersection.GridDir2,
                    GridName1 = snapGridIntersection.GridPair.ItemA,
                    GridName2 = snapGridIntersection.GridPair.ItemB
                };
            }
        }

        minDistance = float.MaxValue;

        // Stage 3 picks the grid line nearest the ray, using edgeKff as the tolerance.
        foreach (var gridLine in gridData)
        {
            var distance = DistanceToRay(gridLine, rayOrigin, rayPoint1, out var pointOnRay, out var pointOnGrid, ref context);
            var pointToRayDist = (rayOrigin - pointOnRay).magnitude * edgeKff;
            if (distance < pointToRayDist && distance < minDistance)
            {
                minDistance = distance;
                snapGridMem = gridLine;
                minPoint = pointOnGrid;
            }
        }

        // snapGridMem is set here only when a line passed this stage's test, because stage 1
        // returns on success.
        if (snapGridMem != null)
        {
            return new GridSnapData
            {
                Pos = minPoint.Value,
                GridName1 = snapGridMem.name,
                GridDir1 = (snapGridMem.end - snapGridMem.start).toUnity2()
            };
        }

        return default;
    }

    /// <summary>
    /// Finds the closest points between the grid segment at grid elevation and the triangle. A pair
    /// more than 1 unit apart (squared &gt; 1) is rejected with MaxValue; otherwise the result is
    /// the distance from the grid point to its nearest point on the ray.
    /// </summary>
    private static float DistanceToTriangle(vim.GridDef line, Vector3 rayOrigin1, Vector3 rayPoint1, TriangleVertices verts,
        out Vector3 pointOnRay, out Vector3 pointOnGrid, ref SnapContext context)
    {
        var start1 = line.start;
        var end1 = line.end;
        start1.y = context.gridElevation;
        end1.y = context.gridElevation;

        (pointOnGrid, pointOnRay) = TrianglesHelper.SegmentToTriangle(start1.toUnity2(), end1.toUnity2(), in verts);

        var dist = pointOnGrid - pointOnRay;
        if (dist.sqrMagnitude > 1)
        {
            pointOnRay = default;
            pointOnGrid = default;
            return Single.MaxValue;
        }

        pointOnRay = TrianglesHelper.NearestPointInRay(pointOnGrid, rayOrigin1, rayPoint1, out var _);
        return (pointOnRay - pointOnGrid).magnitude;
    }

    /// <summary>
    /// Returns the gap between the closest points of the grid segment, lifted to grid elevation,
    /// and the ray.
    /// </summary>
    private static float DistanceToRay(vim.GridDef line, Vector3 _rayOrigin, Vector3 _rayPoint, out Vector3 pointOnRay,
        out Vector3 pointOnGrid, ref SnapContext context)
    {
        vim.Vector3 start1 = line.start;
        vim.Vector3 end1 = line.end;
        start1.y = context.gridElevation;
        end1.y = context.gridElevation;
        TrianglesHelper.SegmentToRay(
            start1.toUnity2(),
            end1.toUnity2(),
            _rayOrigin,
            _rayPoint,
            out pointOnGrid, out pointOnRay);
        return (pointOnRay - pointOnGrid).magnitude;
    }

    /// <summary>
    /// Pairs a line object with its dashed material so DrawLineLabels can set the dash direction;
    /// Recycle releases both references.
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

    private readonly struct Intersection
    {
        public readonly Vector3 point;
        public readonly Side side;

        public Intersection(Vector3 point, Side side)
        {
            this.point = point;
            this.side = side;
        }
    }

    /// <summary>
    /// Passed by ref through the distance helpers; it holds the elevation read once per SnapToGrids
    /// call.
    /// </summary>
    private struct SnapContext
    {
        public float gridElevation;
    }
}
