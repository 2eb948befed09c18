/*
 * Computes axis-aligned bounding boxes of what the scene shows and places an AdvancedCamera to
 * frame them. GetVisibleObjectsAABB takes the not-hidden box from SceneBuilder.Instance.TreeModel,
 * or one the caller supplies, and narrows it by the active clipping. A clipping box becomes eight
 * corners by intersecting its six planes and then an AABB that is overlapped with the scene box; a
 * single clipping plane instead cuts the scene box's corners and edges. The zoom, centring and
 * front, right and top view methods turn these boxes and the camera's FOV into a position and
 * direction for FlyCamera, FitCameraByAABB or MoveToCenter.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

public static class CameraHelper
{
    /// <summary>
    /// Folds each point into a running min and max per axis, starting from the first point. A list
    /// that is null or holds fewer than two points leaves both outputs at zero and returns false.
    /// Any set with zero extent on some axis, such as points all lying in one plane, also returns
    /// false, because the result passes through IsCubeEmpty.
    /// </summary>
    public static bool CalculateAabb(this List<Vector3> points, out Vector3 min, out Vector3 max)
    {
        min = Vector3.zero;
        max = Vector3.zero;

        if (points != null && points.Count > 1)
        {
            min = points[0];
            max = points[0];
            for (var i = 1; i < points.Count; i++)
            {
                min.x = Mathf.Min(min.x, points[i].x);
                min.y = Mathf.Min(min.y, points[i].y);
                min.z = Mathf.Min(min.z, points[i].z);

                max.x = Mathf.Max(max.x, points[i].x);
                max.y = Mathf.Max(max.y, points[i].y);
                max.z = Mathf.Max(max.z, points[i].z);
            }
        }

        return !IsCubeEmpty(min, max);
    }

    /// <summary>
    /// The overlap of two boxes is the larger of the mins and the smaller of the maxes on each
    /// axis; for x spans 0..10 and 5..20 that gives 5..10. Disjoint boxes produce a min above the
    /// max on some axis, and boxes that only touch give zero width. Both cases return false while
    /// the outputs still hold those inverted or flat values.
    /// </summary>
    public static bool IntersectAabb(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax, out Vector3 rMin, out Vector3 rMax)
    {
        rMin.x = Mathf.Max(aMin.x, bMin.x);
        rMax.x = Mathf.Min(aMax.x, bMax.x);
        rMin.y = Mathf.Max(aMin.y, bMin.y);
        rMax.y = Mathf.Min(aMax.y, bMax.y);
        rMin.z = Mathf.Max(aMin.z, bMin.z);
        rMax.z = Mathf.Min(aMax.z, bMax.z);

        return !IsCubeEmpty(rMin, rMax);
    }

    /// <summary>
    /// Plane.Raycast only reports hits ahead of start, so a plane behind start or parallel to the
    /// segment gives false. The squared-length comparison then rejects hits beyond end, so true
    /// means the plane crosses the closed segment and p is that crossing point.
    /// </summary>
    public static bool IntersectLineSegment(Plane plane, Vector3 start, Vector3 end, out Vector3 p)
    {
        p = Vector3.zero;
        Vector3 direction = (end - start).normalized;
        var ray = new Ray(start, direction);
        float distanceToPlane;
        if (plane.Raycast(ray, out distanceToPlane))
        {
            p = start + direction * distanceToPlane;
            return (end - start).sqrMagnitude >= (p - start).sqrMagnitude;
        }
        return false;
    }

    /// <summary>
    /// A box counts as empty when any axis has zero extent (within Mathf.Approximately) or negative
    /// extent. Flat boxes and inverted ones, such as a failed overlap, therefore both return true.
    /// </summary>
    public static bool IsCubeEmpty(Vector3 min, Vector3 max)
    {
        return Mathf.Approximately(min.x, max.x) ||
            Mathf.Approximately(min.y, max.y) ||
            Mathf.Approximately(min.z, max.z) ||
            min.x >= max.x ||
            min.y >= max.y ||
            min.z >= max.z;
    }

    /// <summary>
    /// Solves the three plane equations n·x = -distance with Cramer's rule. Each Vector3 written
    /// into a row or column gets w = 0, and the fourth row or column is (0,0,0,1). Every 4x4
    /// determinant therefore equals the 3x3 determinant of the normals, or of the normals with one
    /// column replaced by the distances. A near-zero determinant means the three normals lie in one
    /// plane, so there is no single point; false is returned and intersection is left at zero.
    /// </summary>
    public static bool GetPlanesIntersection(Plane p1, Plane p2, Plane p3, out Vector3 intersection)
    {
        intersection = Vector3.zero;

        Vector4 transposeM4 = new Vector4(0f, 0f, 0f, 1f);

        Matrix4x4 matD = new Matrix4x4();
        matD.SetRow(0, p1.normal);
        matD.SetRow(1, p2.normal);
        matD.SetRow(2, p3.normal);
        matD.SetRow(3, transposeM4);

        float det = matD.determinant;

        if (Mathf.Approximately(det, 0f))
        {
            return false;
        }

        // Plane stores n·p + distance = 0, so the right-hand side of each equation is the negated
        // distance.
        Vector3 vecD = new Vector3(-p1.distance, -p2.distance, -p3.distance);
        Vector3 vecNX = new Vector3(p1.normal.x, p2.normal.x, p3.normal.x);
        Vector3 vecNY = new Vector3(p1.normal.y, p2.normal.y, p3.normal.y);
        Vector3 vecNZ = new Vector3(p1.normal.z, p2.normal.z, p3.normal.z);

        Matrix4x4 matRX = new Matrix4x4();
        matRX.SetColumn(0, vecD);
        matRX.SetColumn(1, vecNY);
        matRX.SetColumn(2, vecNZ);
        matRX.SetColumn(3, transposeM4);
        float detRX = matRX.determinant;

        Matrix4x4 matRY = new Matrix4x4();
        matRY.SetColumn(0, vecNX);
        matRY.SetColumn(1, vecD);
        matRY.SetColumn(2, vecNZ);
        matRY.SetColumn(3, transposeM4);
        float detRY = matRY.determinant;

        Matrix4x4 matRZ = new Matrix4x4();
        matRZ.SetColumn(0, vecNX);
        matRZ.SetColumn(1, vecNY);
        matRZ.SetColumn(2, vecD);
        matRZ.SetColumn(3, transposeM4);
        float detRZ = matRZ.determinant;

        // Example: the planes x = 2, y = 3 and z = 5 have axis normals and distances -2, -3 and
        // -5, so det is 1 and the three ratios give (2, 3, 5).
        float x = detRX / det;
        float y = detRY / det;
        float z = detRZ / det;

        intersection = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// Appends the three-plane corner to points only when it exists and passes the success flag on,
    /// so callers can chain calls with &amp;&amp;.
    /// </summary>
    private static bool AddVertexIfExist(List<Vector3> points, Plane p1, Plane p2, Plane p3)
    {
        var result = GetPlanesIntersection(p1, p2, p3, out var vertex);
        if (result)
        {
            points.Add(vertex);
        }

        return result;
    }

    /// <summary>
    /// Treats planes 0/1, 2/3 and 4/5 as the three pairs of opposite faces and builds each of the
    /// eight corners from one plane of every pair. The &amp;&amp; chain stops at the first corner
    /// that cannot be solved, leaving a partial list and returning false. A null list, or one
    /// without exactly six planes, returns false with an empty list.
    /// </summary>
    private static bool TryFindCubeVerteces(List<Plane> planes, out List<Vector3> verteces)
    {
        verteces = new List<Vector3>();

        return planes?.Count == 6 &&
                AddVertexIfExist(verteces, planes[0], planes[2], planes[4]) &&
                AddVertexIfExist(verteces, planes[0], planes[2], planes[5]) &&
                AddVertexIfExist(verteces, planes[0], planes[3], planes[4]) &&
                AddVertexIfExist(verteces, planes[0], planes[3], planes[5]) &&
                AddVertexIfExist(verteces, planes[1], planes[2], planes[4]) &&
                AddVertexIfExist(verteces, planes[1], planes[2], planes[5]) &&
                AddVertexIfExist(verteces, planes[1], planes[3], planes[4]) &&
                AddVertexIfExist(verteces, planes[1], planes[3], planes[5]);
    }

    /// <summary>
    /// Yields the clipping box's own AABB only when clipping, section clipping and cube mode are
    /// all on and the box's corners solve into a non-flat box. Otherwise it returns false with zero
    /// outputs.
    /// </summary>
    private static bool TryGetClippingBoxAabbInternal(out Vector3 min, out Vector3 max)
    {
        min = Vector3.zero;
        max = Vector3.zero;
        return SceneBuilder.Instance.Clipping &&
            SceneBuilder.Instance.IsSectionClipping &&
            SceneBuilder.Instance.IsClippingCube &&
            TryFindCubeVerteces(SceneBuilder.Instance.clippingBoxPlanes, out var verteces) &&
            verteces.CalculateAabb(out min, out max);
    }

    /// <summary>
    /// Expects the eight corners in the order GetCubeVerticesFromAabb builds them, because the
    /// twelve index pairs below are the cube's edges in that order. Corners not on the plane's
    /// positive side are kept, and each edge crossing the plane adds its crossing point. The AABB
    /// of the result is therefore the part of the box on the kept side. Example: a 0..10 box cut by
    /// a plane with normal +x through x = 4 keeps the four x = 0 corners and adds four points at x
    /// = 4, giving x 0..4.
    /// </summary>
    private static List<Vector3> GetClippedVertices(List<Vector3> vertices, Plane clippingPlane)
    {
        void AddIntersectionIfExist(List<Vector3> points, Plane plane, Vector3 start, Vector3 end)
        {
            if (IntersectLineSegment(plane, start, end, out var point))
            {
                points.Add(point);
            }
        }

        var clippedPoints = new List<Vector3>();
        for (var index = 0; index < vertices.Count; index++)
        {
            if (clippingPlane.GetSide(vertices[index]) == false)
            {
                clippedPoints.Add(vertices[index]);
            }
        }
        // Edges parallel to the plane never hit it. A corner lying exactly on the plane may be
        // added twice, which leaves the AABB unchanged.
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[0], vertices[1]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[0], vertices[2]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[0], vertices[3]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[1], vertices[4]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[1], vertices[5]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[2], vertices[4]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[2], vertices[6]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[3], vertices[5]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[3], vertices[6]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[4], vertices[7]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[5], vertices[7]);
        AddIntersectionIfExist(clippedPoints, clippingPlane, vertices[6], vertices[7]);

        return clippedPoints;
    }

    /// <summary>
    /// Narrows the not-hidden box by the active clipping. In cube mode the result is the overlap
    /// with the clipping box's AABB; it is false when the box corners cannot be solved or the boxes
    /// do not overlap. In plane mode the box is cut by SceneBuilder.Instance.ClippingPlane. Without
    /// section clipping the input passes through and true is returned whatever its size.
    /// </summary>
    private static bool GetVisibleObjectsAabbInternal(Vector3 notHiddenMin,
        Vector3 notHiddenMax, out Vector3 min, out Vector3 max)
    {
        // Corner order: 0 is min, 1 to 3 step along x, y and z, 4 to 6 combine two of those steps,
        // and 7 is max. GetClippedVertices relies on this order.
        List<Vector3> GetCubeVerticesFromAabb(Vector3 cubeMin, Vector3 cubeMax)
        {
            var dimentions = cubeMax - cubeMin;
            return new List<Vector3>
            {
                cubeMin,
                cubeMin + Vector3.right * dimentions.x,
                cubeMin + Vector3.up * dimentions.y,
                cubeMin + Vector3.forward * dimentions.z,
                cubeMin + Vector3.right * dimentions.x + Vector3.up * dimentions.y,
                cubeMin + Vector3.right * dimentions.x + Vector3.forward * dimentions.z,
                cubeMin + Vector3.up * dimentions.y + Vector3.forward * dimentions.z,
                cubeMax
            };
        }

        if (SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping)
        {
            if (SceneBuilder.Instance.IsClippingCube)
            {
                if (TryFindCubeVerteces(SceneBuilder.Instance.clippingBoxPlanes, out var clippingCubeVerteces) &&
                    clippingCubeVerteces.CalculateAabb(out var clippingBoxMin, out var clippingBoxMax))
                {
                    return IntersectAabb(clippingBoxMin, clippingBoxMax, notHiddenMin, notHiddenMax, out min, out max);
                }
                else
                {
                    min = Vector3.zero;
                    max = Vector3.zero;
                    return false;
                }
            }
            else
            {
                return GetClippedVertices(
                        GetCubeVerticesFromAabb(notHiddenMin, notHiddenMax), SceneBuilder.Instance.ClippingPlane)
                            .CalculateAabb(out min, out max);
            }
        }

        min = notHiddenMin;
        max = notHiddenMax;
        return true;
    }

    /// <summary>
    /// Provides visual aids for checking boxes and points. Because these methods are Conditional on
    /// UNITY_EDITOR, calls to them are dropped when that symbol is not defined. Every object they
    /// create is destroyed after five seconds.
    /// </summary>
    private static class DebugFocus
    {
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void ShowPoints(IEnumerable<Vector3> points)
        {
            foreach (var point in points)
            {
                // Each point gets a red sphere of scale 3 on the section layer.
                var green = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                green.layer = Clicks3DHelper.layerSectionS;
                green.transform.localScale = Vector3.one * 3;
                green.transform.position = point;
                var mat = green.GetComponent<Renderer>().material;
                mat.color = Color.red;
                green.GetComponent<Renderer>().material = mat;
                GameObject.Destroy(green, 5);
            }
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void ShowCubes(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax, Vector3 cMin, Vector3 cMax)
        {
            var at = aMax - aMin;
            var bt = bMax - bMin;
            var ct = cMax - cMin;
            var transparent = GameObject.CreatePrimitive(PrimitiveType.Cube);
            transparent.layer = Clicks3DHelper.layerSectionS;
            transparent.transform.localScale = new Vector3(at.x, at.y, at.z);
            transparent.transform.position = (aMin + aMax) / 2;
            var mat = new Material(Shader.Find("Transparent/Diffuse"));
            var color = Color.yellow;
            color.a = 0.3f;
            mat.color = color;
            transparent.GetComponent<Renderer>().material = mat;
            GameObject.Destroy(transparent, 5);

            var transparent2 = GameObject.CreatePrimitive(PrimitiveType.Cube);
            transparent2.layer = Clicks3DHelper.layerSectionS;
            transparent2.transform.localScale = new Vector3(bt.x, bt.y, bt.z);
            transparent2.transform.position = (bMin + bMax) / 2;
            mat = new Material(Shader.Find("Transparent/Diffuse"));
            color = Color.blue;
            color.a = 0.3f;
            mat.color = color;
            transparent2.GetComponent<Renderer>().material = mat;
            GameObject.Destroy(transparent2, 5);

            var transparent3 = GameObject.CreatePrimitive(PrimitiveType.Cube);
            transparent3.layer = Clicks3DHelper.layerSectionS;
            transparent3.transform.localScale = new Vector3(ct.x, ct.y, ct.z);
            transparent3.transform.position = (cMin + cMax) / 2;
            mat = new Material(Shader.Find("Transparent/Diffuse"));
            color = Color.red;
            color.a = 0.3f;
            mat.color = color;
            transparent3.GetComponent<Renderer>().material = mat;
            GameObject.Destroy(transparent3, 5);
        }
    }

    /// <summary>
    /// Returns false with zero outputs when there is no SceneBuilder or tree model. The notHidden
    /// argument replaces the tree's not-hidden AABB. When that box is empty, only the clipping box
    /// is used, so the result can still be non-empty in cube clipping mode.
    /// </summary>
    public static bool GetVisibleObjectsAABB(out Vector3 min, out Vector3 max, (Vector3 aabbMin, Vector3 aabbMax)? notHidden = null)
    {
        if (SceneBuilder.Instance?.TreeModel == null)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            return false;
        }

        Vector3 hiddenMin;
        Vector3 hiddenMax;
        if(notHidden.HasValue)
        {
            hiddenMin = notHidden.Value.aabbMin;
            hiddenMax = notHidden.Value.aabbMax;
        }
        else
        {
            SceneBuilder.Instance.TreeModel.GetNotHiddenAABB(out hiddenMin, out hiddenMax);
        }
        return IsCubeEmpty(hiddenMin, hiddenMax) ? 
            TryGetClippingBoxAabbInternal(out min, out max) : 
            GetVisibleObjectsAabbInternal(hiddenMin, hiddenMax, out min, out max);
    }

    /// <summary>
    /// With no tree model the selection box stays at zero and counts as empty. A non-empty
    /// selection that overlaps the visible box yields just that overlap. A selection outside the
    /// visible region, or no selection at all, falls back to the visible box and its flag.
    /// </summary>
    public static bool GetVisibleAndSelectedObjectsAABB(out Vector3 min, out Vector3 max)
    {
        Vector3 minSelected = Vector3.zero, maxSelected = Vector3.zero;
        SceneBuilder.Instance?.TreeModel?.GetIsSelectedAABB(out minSelected, out maxSelected);
        var anyVisible = GetVisibleObjectsAABB(out var minVisible, out var maxVisible);
        if (!IsCubeEmpty(minSelected, maxSelected) && IntersectAabb(minSelected, maxSelected, minVisible, maxVisible, out min, out max))
        {
            return true;
        }

        min = minVisible;
        max = maxVisible;
        return anyVisible;
    }

    /// <summary>
    /// Keeps the current viewing direction by passing on the forward vector of
    /// aux.UnityHelpers.CameraTransform.
    /// </summary>
    public static void ZoomToFit(this AdvancedCamera camera, bool immediately = true)
    {
        var forward = aux.UnityHelpers.CameraTransform.forward;
        camera.ZoomToFit(forward, immediately);
    }
    /// <summary>
    /// Normalizes forward before fitting and times the whole step with LogStopwatch. Nothing moves
    /// when no box is found.
    /// </summary>
    public static void ZoomToFit(this AdvancedCamera camera, Vector3 forward, bool immediately = true)
    {
        forward.Normalize();
        using (LogStopwatch.New("ZoomToFit"))
        {
            if (GetVisibleAndSelectedObjectsAABB(out var min, out var max))
            {
                camera.FitCameraByAABB(forward, min, max, immediately);
            }
        }
    }

    /// <summary>
    /// Centres on the visible box only, ignoring the selection. When there is no box, the stopwatch
    /// log gets "no aabb" and the camera stays put.
    /// </summary>
    public static void MoveToCenter(this AdvancedCamera camera)
    {
        using (var log = LogStopwatch.New("MoveToCenter"))
        {
            if (GetVisibleObjectsAABB(out var min, out var max))
            {
                camera.MoveToCenter(min, max);
            }
            else
            {
                log.ExtInfo = "no aabb";
            }
        }
        
    }

    /// <summary>
    /// Horizontal FOV = 2·atan(tan(vertical/2)·aspect). Example: 60° vertical at aspect 16/9 gives
    /// tan 30° ≈ 0.577, times 1.778 ≈ 1.026, atan ≈ 45.7°, so about 91.5°, returned in radians.
    /// </summary>
    static float GetCameraHorisontalFOV_RAD(AdvancedCamera advancedCamera)
    {
        return (float)(2.0 * Math.Atan((Mathf.Tan(advancedCamera.controlledCamera.fieldOfView * Mathf.Deg2Rad / 2.0f)) * advancedCamera.controlledCamera.aspect));
    }

    static float GetMaxSide(Vector3 min, Vector3 max)
    {
        return Mathf.Max(Mathf.Max((max.x - min.x), (max.y - min.y)), (max.z - min.z));
    }

    /// <summary>
    /// Returns without moving when there is no SceneBuilder or no visible box.
    /// </summary>
    public static void Camera2Front(AdvancedCamera advancedCamera)
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        var gotAABB = GetVisibleObjectsAABB(out var min, out var max);
        if (!gotAABB)
        {
            return;
        }

        var maxSide = GetMaxSide(min, max); // maximum side of scene AABB
        // The target is the centre of the box face at min.x. The camera stands on -x and looks
        // along +x, so the box's z extent fills the screen width.
        var target = new Vector3(min.x, (min.y + max.y) / 2, (min.z + max.z) / 2);
        var backward = Vector3.right;

        //считаем, какой размер обзора (расстояние от центра экрана камеры до границы экрана) будет соответствовать нашей сцене
        //по оси x: половина ширины бокса делится на тангенс половинного горизонтального FOV.
        var fovVRad = advancedCamera.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var fovHRad = GetCameraHorisontalFOV_RAD(advancedCamera);
        // An extent exactly fills a FOV at distance extent / (2·tan(fov/2)). Example: 20 units of
        // z under a 90° horizontal FOV gives 20 / 2 = 10.
        var viewDistance_x = (max.z - min.z) / (2.0f * Mathf.Tan(fovHRad * 0.5f));
        var viewDistance_y = (max.y - min.y) / (2.0f * Mathf.Tan(fovVRad * 0.5f));

        //Найдем, какое максимальное расстояние до ближней грани бокса подходит под обе оси.
        var distanceByHorizontalFOV = Mathf.Max(viewDistance_x, viewDistance_y);

        //Ограничиваем зум, чтобы расстояние до бокса плюс maximum side благополучно вместилось в Far Clipping Plane.
        var scale = Mathf.Min(distanceByHorizontalFOV, Mathf.Max(0, advancedCamera.controlledCamera.farClipPlane - maxSide));
        Debug.LogWarning(scale);
        advancedCamera.FlyCamera(target - backward * scale, backward, Vector3.up, false);
    }

    /// <summary>
    /// Follows the same steps as Camera2Front, but with the camera on the +z side of the box, and
    /// returns early on the same two conditions.
    /// </summary>
    public static void Camera2Right(AdvancedCamera advancedCamera)
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        var gotAABB = GetVisibleObjectsAABB(out var min, out var max);
        if (!gotAABB)
        {
            return;
        }
        var maxSide = GetMaxSide(min, max); // maximum side of scene AABB
        // The target is the centre of the max.z face. The camera stands beyond it and looks along
        // -z, so the box's x extent fills the screen width.
        var target = new Vector3((min.x + max.x) / 2, (min.y + max.y) / 2, max.z);
        var backward = Vector3.back;

        //считаем, какой размер обзора (расстояние от центра экрана камеры до границы экрана) будет соответствовать нашей сцене
        //по оси x: половина ширины бокса делится на тангенс половинного горизонтального FOV.
        var fovVRad = advancedCamera.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var fovHRad = GetCameraHorisontalFOV_RAD(advancedCamera);
        var viewDistance_x = (max.x - min.x) / (2.0f * Mathf.Tan(fovHRad * 0.5f));
        var viewDistance_y = (max.y - min.y) / (2.0f * Mathf.Tan(fovVRad * 0.5f));


        //Найдем, какое максимальное расстояние до ближней грани бокса подходит под обе оси.
        var distanceByHorizontalFOV = Mathf.Max(viewDistance_x, viewDistance_y);

        //Ограничиваем зум, чтобы расстояние до бокса плюс maximum side благополучно вместилось в Far Clipping Plane.
        var scale = Mathf.Min(distanceByHorizontalFOV, Mathf.Max(0, advancedCamera.controlledCamera.farClipPlane - maxSide));
                
        advancedCamera.FlyCamera(target - backward * scale, backward, Vector3.up, false);
    }

    /// <summary>
    /// Frames the whole box from above at a 60° elevation, keeping the camera on its current
    /// horizontal side. It uses a single distance: the largest side divided by 2·tan of the
    /// narrower FOV, so the box fits in both directions. For a largest side of 30 and a narrower
    /// FOV of 60°, that is 30 / 1.155 ≈ 26.
    /// </summary>
    public static void Camera2Top(AdvancedCamera advancedCamera)
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        var gotAABB = GetVisibleObjectsAABB(out var min, out var max);
        if (!gotAABB)
        {
            return;
        }
        //fow * 0.5 - это угол между обзором по экрану камеры и центром экрана, либо по вертикали, либо по горизонтали.
        var fovVRad = advancedCamera.controlledCamera.fieldOfView * Mathf.Deg2Rad;
        var fovHRad = GetCameraHorisontalFOV_RAD(advancedCamera);

        //Нужно использовать угол, который меньше, чтобы вместилась и горизонтальная, и вертикальная ости сцены.
        var minFOVRad = Mathf.Min(fovVRad, fovHRad);
        var scale = GetMaxSide(min, max) / (2.0f * Mathf.Tan(minFOVRad * 0.5f));
        Debug.LogWarning(scale);
        var target = (max + min) / 2;
        var angle = 60f;

        var backward = advancedCamera.controlledCamera.transform.position - target;

        //делаем вектор нормальным, а затем масштабируем его так, чтобы были равны x и z, но при этом 
        // y равнялся конкретному углу.
        backward = FlattenVectorByYAndNormalize(backward);
        // Worked through: backward starts as the target-to-camera vector and is flattened to a
        // horizontal unit h. Setting y = tan 60° ≈ 1.732 gives (h, 1.732), which rises 60° above
        // horizontal. Negating it makes it the look direction, so the camera lands at target +
        // scale·normalize(h, 1.732).
        backward.y = Mathf.Tan(angle * Mathf.Deg2Rad);
        backward = -backward;

        // Here the far-plane cap uses half the box height rather than the largest side.
        scale = Mathf.Min(scale, Mathf.Max(0, advancedCamera.controlledCamera.farClipPlane - (max.y - min.y) / 2.0f));
        var pos = target - backward.normalized * scale;
        advancedCamera.FlyCamera(pos, backward, AdvancedCamera.CalculateUp(backward), false);
    }


    /// <summary>
    /// Drops y and normalizes. A purely vertical or zero vector would have no direction left, so it
    /// falls back to +x; (0, 5, 0) becomes (1, 0, 0).
    /// </summary>
    public static Vector3 FlattenVectorByYAndNormalize(Vector3 vector)
    {
        vector.y = 0;

        if (Mathf.Approximately(vector.x, 0) && Mathf.Approximately(vector.z, 0))
        {
            vector.x = 1;
        }

        vector.Normalize();

        return vector;
    }
}
