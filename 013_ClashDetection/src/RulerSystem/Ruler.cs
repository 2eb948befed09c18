/*
 * Keeps the state of a point-to-point measuring ruler and works out a line direction from
 * triangles hit near the cursor. Ruler stores two endpoints, optional middle points and a mode
 * point; every setter overwrites that state and then raises RulerChangedEvent with a
 * RulerEventData snapshot. Label and delta text come from an IRulerDisplayLogic that Awake
 * creates. DirectionByNearbyTriangles casts the main ray plus extra rays near the hit and keeps up
 * to ten distinct triangle planes from one scene entity. Once it has at least three, it averages
 * the intersection lines of their plane pairs into a direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static SceneBuilder;
using static SettingsService;

namespace RulerSystem
{
    /// <summary>
    /// Carries the chosen MODE with a position and normal; SetPoints copies its mode into
    /// Ruler.subMode.
    /// </summary>
    public struct ModePoint
    {
        public MODE mode;
        public Vector3 pos;
        public Vector3 normal;
        public bool showDistanceFromFirst;

        public ModePoint(MODE mode, Vector3 pos, Vector3 directionNorm, bool showDistanceFromFirst) : this()
        {
            this.mode = mode;
            this.pos = pos;
            this.normal = directionNorm;
            this.showDistanceFromFirst = showDistanceFromFirst;
        }
    }

    /// <summary>
    /// точка на линии (вокруг endPoint'а вращаем по искомой оси)
    /// </summary>
    public struct MiddlePoint
    {
        public bool visible;
        public Vector3 pos;
        public Vector3 forward; // Поворот шэрика

        /// <summary>
        /// This constructor always makes a visible point; the three-argument one can make a hidden
        /// point. default(MiddlePoint), as SetTwoPoints passes it, has visible false.
        /// </summary>
        public MiddlePoint(Vector3 pos, Vector3 forward) : this()
        {
            this.visible = true; // до отключения шар всегда видимый
            this.pos = pos;
            this.forward = forward;
        }

        public MiddlePoint(bool visible, Vector3 pos, Vector3 forward)
        {
            this.visible = visible;
            this.pos = pos;
            this.forward = forward;
        }
    }

    /// <summary>
    /// Equality compares both pos and forward, while the hash uses pos only; this stays consistent
    /// because equal endpoints always share pos.
    /// </summary>
    public struct Endpoint : IEquatable<Endpoint>
    {
        public Vector3 pos;
        public Vector3 forward; // Поворот шэрика

        /// <summary> Forward = ForwardVector </summary>
        public Endpoint(Vector3 point)
        {
            pos = point;
            forward = Vector3.forward;
        }
        public Endpoint(Vector3 point, Vector3 forward)
        {
            pos = point;
            this.forward = forward;
        }

        public Endpoint(Endpoint other)
        {
            this.pos = other.pos;
            this.forward = other.forward;
        }

        public bool Equals(Endpoint other)
        {
            return Equals(pos, other.pos) && Equals(forward, other.forward);
        }
        public override bool Equals(object obj)
        {
            // A non-Endpoint argument goes to ValueType equality, which returns false when the
            // types differ.
            return obj is Endpoint point ? Equals(point) : base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return this.pos.GetHashCode();
        }
    }

    public sealed class Ruler : MonoBehaviour
    {
        /// <summary>
        /// Starting with an empty handler lets RiseUpdateEvent invoke the event with no null check,
        /// even when nobody has subscribed.
        /// </summary>
        public event EventHandler<RulerEventData> RulerChangedEvent = (_, _) => { };

        public Vector3? direction { get; private set; } = Vector3.one; //при нуле в InputVMF не нажимается кнопка

        /// <summary>
        /// When OverrideTextPoistion is null, this picks where the label sits: at first when true,
        /// at second when false. The one-point setters set it true; SetPoints changes it only when
        /// a value is passed.
        /// </summary>
        private bool _firstIsInteractedLast;

        private Endpoint _first;
        public Vector3 hitPos;

        public Vector3? OverrideTextPoistion;

        /// <summary>
        /// SetPoints assigns this only after RulerChangedEvent has fired, so handlers of that event
        /// still read the previous mode.
        /// </summary>
        public EventedProperty<MODE> subMode = new(MODE.REGULAR);

        public bool ShowLabel { get; set; } = true;

        public IRulerDisplayLogic CurrentDisplayLogic { get; set; }

        /// <summary>
        /// Awake replaces CurrentDisplayLogic with a distance logic. DeltaIsEnabled, TextIsEnabled,
        /// DisplayValue and GetDisplayDelta dereference it, so they need Awake to have run or the
        /// property to be set first.
        /// </summary>
        private void Awake()
        {
            CurrentDisplayLogic = new DistanceRulerDisplayLogic(this);
        }

        public ModePoint modePoint { get; private set; }

        /// <summary> Точка начала измерения</summary>
        public Endpoint first
        {
            get => _first;
            private set => _first = value;
        }

        /// <summary> Точка конца измерения</summary>
        private Endpoint _second;
        public Endpoint second
        {
            get => _second; private set => _second = value;
        }

        public MiddlePoint middle1 { get; private set; }

        public MiddlePoint middle2 { get; private set; }

        public PointsCount pointsCount { get; private set; }

        /// <summary>
        /// Only the count and direction change; stored endpoints stay as they were, so listeners
        /// must go by pointsCount to know nothing is shown.
        /// </summary>
        public void HidePoints()
        {
            direction = null;
            pointsCount = PointsCount.NONE;
            RiseUpdateEvent();
        }

        /// <summary>
        /// Stores the first endpoint facing dir and clears any direction gizmo. It then parks the
        /// second endpoint ahead of the first. Middle points and modePoint keep their earlier
        /// values.
        /// </summary>
        public void SetOnePoint(Vector3 pos, Vector3 dir)
        {
            _firstIsInteractedLast = true;
            direction = null;
            pointsCount = PointsCount.ONE;
            first = new Endpoint(pos, dir);
            MoveSecondPointCloseToFirst();
            RiseUpdateEvent();
        }

        /// <summary>
        /// Same as SetOnePoint, except dir is kept, unnormalized, as the ruler direction instead of
        /// being cleared.
        /// </summary>
        public void SetOnePointWithDirectionGizmo(Vector3 pos, Vector3 dir)
        {
            _firstIsInteractedLast = true;

            direction = dir;
            pointsCount = PointsCount.ONE;
            first = new Endpoint(pos, dir);
            MoveSecondPointCloseToFirst();
            RiseUpdateEvent();
        }

        private void MoveSecondPointCloseToFirst()
        {
            // Places second 3 units along first's normalized forward, facing back. Example: first
            // at (1,0,0) with forward (0,2,0) gives second at (1,3,0) with forward (0,-2,0). A
            // zero forward normalizes to zero, so second lands on first.
            this.second = new Endpoint(this.first.pos + this.first.forward.normalized * 3f, -this.first.forward);
        }

        /// <summary>
        /// Middle points and the mode point are passed as defaults, so both middle points become
        /// invisible and subMode is set to the zero value of MODE.
        /// </summary>
        public void SetTwoPoints(Endpoint first, Endpoint second, bool? firstPointIneractedLast = null)
        {
            SetPoints(first, second, firstPointIneractedLast, default, default, default);
        }

        public void SetPoints(Endpoint first, Endpoint second, bool? firstPointIneractedLast, MiddlePoint middle1,
            MiddlePoint middle2, ModePoint modePoint)
        {
            // direction is cleared for every two-point state.
            direction = null;
            pointsCount = PointsCount.TWO;
            this.first = first;
            this.second = second;
            this.middle1 = middle1;
            this.middle2 = middle2;
            this.modePoint = modePoint;
            // A null argument keeps whichever endpoint was last recorded as interacted.
            if (firstPointIneractedLast.HasValue) _firstIsInteractedLast = firstPointIneractedLast.Value;
            RiseUpdateEvent();
            subMode.Value = modePoint.mode;
        }

        /// <summary>
        /// A new snapshot is built on each read; later changes to the ruler do not alter one
        /// already handed out.
        /// </summary>
        public RulerEventData RulerData => new(first, second, modePoint);
        public bool DeltaIsEnabled => CurrentDisplayLogic.NeedToShowDelta;
        public bool TextIsEnabled => ShowLabel && CurrentDisplayLogic.NeedToShowValue;
        public Vector3 TextPosition
        {
            get
            {
                if (OverrideTextPoistion != null) return OverrideTextPoistion.Value;
                // OverrideTextPoistion wins when set. Otherwise the label follows the endpoint
                // named by _firstIsInteractedLast.
                return !_firstIsInteractedLast ? second.pos : first.pos;
            }
        }
        public string DisplayValue => CurrentDisplayLogic.DisplayValue;

        public void GetDisplayDelta(out string x, out string y, out string z)
        {
            CurrentDisplayLogic.GetDisplayDelta(out x, out y, out z);
        }

        /// <summary>
        /// Unity also calls Reset in the editor when the component is added or reset. It only sets
        /// the count, keeps all points and raises no event.
        /// </summary>
        public void Reset()
        {
            pointsCount = PointsCount.TWO;
        }

        public void Changed()
        {
            RiseUpdateEvent();
        }

        private void RiseUpdateEvent()
        {
            RulerChangedEvent(this, RulerData);
        }
    }

    /// <summary>
    /// Пытается определить направление линии ссылаясь на две пересекающихся плоскости вблизи point'а.
    /// Например если курсор на торце трубы: бросает лучи в радиусе, пытается найти в радиусе торцы
    /// или другие плоскости под углом к основной (например ребра трубы) и определяет вертикаль максимально подходящую
    /// </summary>
    public class DirectionByNearbyTriangles
    {
        private struct TriangleData
        {
            /// <summary>
            /// Centroid of the three vertices, recomputed on each read; the vertical probe in
            /// Refresh starts just behind it.
            /// </summary>
            public Vector3 middle => (triangle.v0 + triangle.v1 + triangle.v2) / 3;
            public Vector3 faceNormal;
            public TriangleVertices triangle;
            public Plane plane;

            public GameObject testGo;

            public TriangleData(Vector3 faceNormal, Vector3 v0, Vector3 v1, Vector3 v2)
                : this(faceNormal, new TriangleVertices(v0, v1, v2))
            {
            }

            public TriangleData(Vector3 faceNormal, TriangleVertices triangle)
            {
                this.faceNormal = faceNormal;
                this.triangle = triangle;

                // The plane normal comes from the vertex winding, while faceNormal comes from the
                // hit and is flipped for backfaces. Slope and duplicate checks use only the plane,
                // and the vertical probe uses faceNormal.
                plane = new Plane(triangle.v0, triangle.v1, triangle.v2);

                testGo = null;
            }
        }

        private MotionInput.RayCast.PolygonRaycaster raycaster;
        /// <summary>
        /// Advanced by randomRaycastAngleDeltaDeg before each extra ray, so successive rays sweep
        /// around the hit.
        /// </summary>
        private float randomRaycastAngleDeg = 0;
        /// <summary>
        /// Ten triangles give at most 45 plane pairs in each deviation or slope pass.
        /// </summary>
        private int trianglesMax = 10;
        /// <summary>
        /// ApproximateSlope returns null until this many triangles are kept.
        /// </summary>
        private int trianglesMin = 3;
        private List<TriangleData> lastTriangles = new();
        /// <summary>
        /// Static scratch list shared by every instance; each method that fills it clears it before
        /// and after use.
        /// </summary>
        private static List<Vector3> auxListDir = new();
        private float randomRaycastAngleDeltaDeg = 100;

        public Vector3? lastDirection { get; private set; } = null;
        public RaycastHitObj? lastHit { get; private set; } = null;

        public DirectionByNearbyTriangles(MotionInput.RayCast.PolygonRaycaster raycaster)
        {
            this.raycaster = raycaster;
        }

        /// <summary>
        /// Passes the previous hit in, so moving onto another entity resets the triangle set. Then
        /// it stores the new hit and direction; both become null on a miss or when too few
        /// triangles remain.
        /// </summary>
        public void FindDirection(Ray ray, bool extraCastsAllowed)
        {
            (var curHit, var dir) = Refresh(ray, lastHit, extraCastsAllowed);
            lastHit = curHit;
            lastDirection = dir;
        }

        public void Clear()
        {
            ClearTriangles();
            lastHit = null;
            lastDirection = null;
        }

        private (RaycastHitObj?, Vector3?) Refresh(Ray ray, RaycastHitObj? lastHit, bool extraCastsAllowed)
        {
            RaycastHitObj? curHit;

            // The main hit also yields the vertices of the triangle that was struck.
            if (raycaster.Raycast(ray, ignoreTransparentOnClick, out RaycastHitObj hit, out Vector3 v0, out Vector3 v1, out Vector3 v2))
            {
                curHit = hit;

                // Triangles from different entities must not mix, so a change of entity starts
                // over.
                if (lastHit != null && !SameObject(lastHit.Value, hit))
                {
                    ClearTriangles();
                }

                // Both deviations are nullable, and a lifted comparison is false when either is
                // null. A set with fewer than two non-parallel planes is therefore never cleared
                // here. Example: devOld 0.02 and devNew 0.15 exceed 0.12, so everything is
                // dropped, keeping the new triangle too.
                var devOld = CalculateDeviationFromMiddle(lastTriangles);
                AddTriangleIfDifferent(new TriangleData(hit.backface ? -hit.normal : hit.normal, v0, v1, v2));
                var devNew = CalculateDeviationFromMiddle(lastTriangles);

                if (devNew > devOld + 0.1f)
                {
                    ClearTriangles();
                }
                else
                {
                    // Extra rays near the hit are cast only when the main triangle did not scatter
                    // the set: one ray normally, three when extraCastsAllowed.
                    RaycastRandomRay(ray, hit);
                    if (extraCastsAllowed)
                    {
                        RaycastRandomRay(ray, hit);
                        RaycastRandomRay(ray, hit);
                    }
                }

                // each iteration we can put new triangle (first point set or new mouse move by pixel)
                // and new dir from new triangle plane, may be changed (mapple _|_)
                if (lastTriangles.Count > 0)
                {
                    var last = lastTriangles[lastTriangles.Count - 1];
                    // Starts 0.01 behind the newest triangle's face and casts vertically, away
                    // from the side its normal points to. An upward face casts down, a downward
                    // face casts up, and a vertical face casts up because Mathf.Sign(0) is 1.
                    var rayDown = new Ray(last.middle - last.faceNormal * 0.01f, Vector3.up * Mathf.Sign(-last.faceNormal.y));
                    if (raycaster.Raycast(rayDown, ignoreTransparentOnClick, out RaycastHitObj hitDown, out v0, out v1, out v2))
                    {
                        TryAddNewSecondaryCastedTriangle(hit, hitDown, new TriangleVertices(v0, v1, v2));
                    }
                }
            }
            else
            {
                ClearTriangles();
                curHit = null;
            }

            // Also runs after a miss, where the list is empty and the result is null.
            var dir = ApproximateSlope(lastTriangles, trianglesMin);

            return (curHit, dir);
        }

        private void RaycastRandomRay(Ray ray, RaycastHitObj hit)
        {
            if (RaycastWithNextRandomRay(hit.point, ray.direction, out RaycastHitObj hitCloseTo, out var tr))
            {
                TryAddNewSecondaryCastedTriangle(hit, hitCloseTo, tr);
            }
        }

        private void TryAddNewSecondaryCastedTriangle(RaycastHitObj hit, RaycastHitObj nearbyHit,
            TriangleVertices nearbyTriangle)
        {
            // Nearby hits on another entity are ignored, so the set describes one object.
            if (SameObject(hit, nearbyHit))
            {
                var devOld = CalculateDeviationFromMiddle(lastTriangles);
                AddTriangleIfDifferent(new TriangleData(nearbyHit.backface ? -nearbyHit.normal : nearbyHit.normal, nearbyTriangle));
                var devNew = CalculateDeviationFromMiddle(lastTriangles);

                // If the added triangle scatters the slopes by more than 0.1, the newest entry is
                // removed. When nothing was added, the deviation is unchanged and this does not
                // fire.
                if (devNew > devOld + 0.1f)
                {
                    int lastIndex = lastTriangles.Count - 1;
                    if (lastIndex >= 0)
                    {
                        DestroyTriangleGO(lastTriangles[lastIndex]);
                        lastTriangles.RemoveAt(lastIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the slope direction of every non-parallel plane pair and takes their mean. It
        /// returns the average of 1 minus the dot product of each direction with that mean.
        /// Identical directions give 0. The result is null when no pair qualifies.
        /// </summary>
        private float? CalculateDeviationFromMiddle(List<TriangleData> triangles)
        {
            auxListDir.Clear();
            float? dev = null;

            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = i + 1; j < triangles.Count; j++)
                {
                    var d1 = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                    if (d1 != null)
                        auxListDir.Add(d1.Value);
                }
            }

            if (auxListDir.Count > 0)
            {
                var middle = GetMiddleVector(auxListDir)!.Value;
                auxListDir.Clear();

                float deviationSum = 0;
                int deviationCount = 0;

                for (int i = 0; i < triangles.Count; i++)
                {
                    for (int j = i + 1; j < triangles.Count; j++)
                    {
                        var d = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                        if (d != null)
                        {
                            var dotProduct = Vector3.Dot(middle, d.Value);
                            // Example: a pair whose direction has dot 0.9 with the mean adds 0.1
                            // to the sum.
                            var deviation = 1 - dotProduct;
                            deviationSum += deviation;
                            deviationCount++;
                        }
                    }
                }

                if (deviationCount > 0)
                    dev = deviationSum / deviationCount;
            }

            auxListDir.Clear();

            return dev;
        }

        /// <summary>
        /// Averages slope directions of all triangle pairs, then averages again
        /// only those lying within 10 degrees of that mean.
        /// </summary>
        private Vector3? ApproximateSlope(List<TriangleData> triangles, int minTriangles)
        {
            if (triangles.Count < minTriangles) return null;

            auxListDir.Clear();
            Vector3? dir = null;

            for (int i = 0; i < triangles.Count; i++)
            {
                for (int j = i + 1; j < triangles.Count; j++)
                {
                    var d1 = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                    if (d1 != null)
                        auxListDir.Add(d1.Value);
                }
            }

            if (auxListDir.Count > 0)
            {
                var middle = GetMiddleVector(auxListDir)!.Value;
                auxListDir.Clear();

                // cos 10° ≈ 0.985, so only pair directions with a dot above that reach the second
                // average.
                var maxDot = Mathf.Cos(10 * Mathf.Deg2Rad);
                float deviationSum = 0;
                int deviationCount = 0;

                for (int i = 0; i < triangles.Count; i++)
                {
                    for (int j = i + 1; j < triangles.Count; j++)
                    {
                        var d = GetNormalizedSlopeDirection(triangles[i].plane, triangles[j].plane);
                        if (d != null)
                        {
                            var dotProduct = Vector3.Dot(middle, d.Value);
                            var deviation = 1 - dotProduct;
                            deviationSum += deviation;
                            deviationCount++;

                            if (dotProduct > maxDot)
                            {
                                auxListDir.Add(d.Value);
                            }
                        }
                    }
                }

                // The result is not normalized. It is null when no pair lies within 10 degrees of
                // the first mean.
                dir = GetMiddleVector(auxListDir);
            }

            auxListDir.Clear();

            return dir;
        }

        /// <remarks> Utility collections auxListDir should be cleared</remarks>
        private static Vector3? GetMiddleVector(List<Vector3> vectors)
        {
            if (vectors.Count > 0)
            {
                Vector3 middle = Vector3.zero;
                foreach (var d in auxListDir) middle += d;

                return middle / auxListDir.Count;
            }

            return null;
        }

        /// <summary>
        /// Planes whose normals match within |dot| ≥ 0.9995 count as duplicates, including
        /// opposite-facing ones. A duplicate is discarded, so the list holds distinct orientations
        /// in insertion order.
        /// </summary>
        private void AddTriangleIfDifferent(TriangleData tr)
        {
            bool exists = false;
            foreach (var queueEl in lastTriangles)
            {
                if (SameNormals(tr.plane, queueEl.plane))
                {
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                lastTriangles.Add(tr);
                // Over trianglesMax, the oldest entry at index 0 is dropped.
                if (lastTriangles.Count > trianglesMax)
                    Dequeue();
            }
            else
            {
                DestroyTriangleGO(tr);
            }
        }

        private void ClearTriangles()
        {
            for (int i = lastTriangles.Count - 1; i >= 0; i--)
            {
                DestroyTriangleGO(lastTriangles[i]);
                lastTriangles.RemoveAt(i);
            }
        }

        private void Dequeue()
        {
            if (lastTriangles.Count > 0)
            {
                DestroyTriangleGO(lastTriangles[0]);
                lastTriangles.RemoveAt(0);
            }
        }

        /// <summary>
        /// Both hits are resolved to entity IDs at Geometry resolution. The result is false when
        /// either obj is not an Obj, when SceneBuilder.Instance is null or when the first ID is
        /// null.
        /// </summary>
        private bool SameObject(RaycastHitObj hit, RaycastHitObj nearbyHit)
        {
            if (hit.obj is Obj bObj && nearbyHit.obj is Obj aObj)
            {
                // We should trigger Clear tringle because FindEditedObject always shows Geometry object
                var expr1 = SceneBuilder.Instance?.TreeModel.EntityIDbyObj(bObj, SelectionResolver.SelectionResolutionType.Geometry);
                var expr2 = SceneBuilder.Instance?.TreeModel.EntityIDbyObj(aObj, SelectionResolver.SelectionResolutionType.Geometry);
                if (expr1 == null) 
                    return false;

                return expr1.Equals(expr2);
            }
            return false;
        }

        /// <summary>
        /// The cross product of two normals runs along the line where the planes meet. Parallel
        /// planes have none, so null is returned.
        /// </summary>
        private static Vector3? GetNormalizedSlopeDirection(Plane plane1, Plane plane2)
        {
            if (SameNormals(plane1, plane2)) return null;

            var cross = Vector3.Cross(plane1.normal, plane2.normal).normalized;
            // Flips the result so its y is never positive, letting the two orders of a pair
            // average together instead of cancelling.
            return cross.y < 0 ? cross : -cross;
        }

        private static void DestroyTriangleGO(TriangleData tr)
        {
            if (tr.testGo != null)
                UnityEngine.Object.Destroy(tr.testGo);
        }

        private static bool SameNormals(Plane plane1, Plane plane2)
        {
            return Mathf.Abs(Vector3.Dot(plane1.normal, plane2.normal)) >= 0.9995f;
        }

        private bool RaycastWithNextRandomRay(Vector3 hitPos, Vector3 rayDirection, out RaycastHitObj hit,
            out TriangleVertices triangle)
        {
            // With a 100° step the angle runs 100, 200, 300, 40, 140… degrees modulo 360.
            randomRaycastAngleDeg += randomRaycastAngleDeltaDeg;
            randomRaycastAngleDeg %= 360;

            // The origin sits 0.02 past the hit along the view ray. Only the first ray yielded is
            // used, with a random integer from 0 to 89 and the current sweep angle.
            var ray = SceneBinding.EnumerateRaysInCone(hitPos + rayDirection.normalized * 0.02f, rayDirection,
                    1, UnityEngine.Random.Range(0, 90), randomRaycastAngleDeg)
                .FirstOrDefault();
            if (raycaster.Raycast(ray, ignoreTransparentOnClick, out hit, out var v0, out var v1, out var v2))
            {
                triangle = new TriangleVertices(v0, v1, v2);
                return true;
            }

            triangle = default;
            return false;
        }
    }
}
