/*
 * Lets the user edit a two-endpoint ruler in the 3D scene by dragging, clicking and
 * double-clicking. A regular mode measures straight-line distance; perpendicular and parallel
 * modes measure along or across a surface normal. Activate subscribes handlers to the serialized
 * motion components and Deactivate removes them; in between, _data and the ruler it holds are the
 * state every handler reads. Each edit computes new endpoint, middle and mode points, then
 * SetPoints updates the distance label, passes the points to the ruler and remembers the last
 * non-regular normal. Endpoint positions come from RaycastWithSnap, which combines a polygon
 * raycast, grid snapping and triangle snapping.
 */
using MotionInput;
using MotionInput.RayCast;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace RulerSystem
{
    public sealed class NearestPointsStrategy : RulerEditStrategy
    {
        /// <summary>
        /// Hit-tests scene polygons for endpoint placement; the same instance is handed to the snap
        /// improver created in Activate.
        /// </summary>
        private PolygonRaycaster _polygonRaycaster = new PolygonRaycaster();
        [UnityEngine.SerializeField] private LayerRaycasterObjectProvider _objectPicker;
        [UnityEngine.SerializeField] private ContinuousMotionBase _dragMotion;
        [UnityEngine.SerializeField] private MotionBase _clickMotion;
        [UnityEngine.SerializeField] private MotionBase _doubleClickMotion;
        [UnityEngine.SerializeField] private TwoStateStrategy _notSnapStrategy;
        [UnityEngine.SerializeField] private TwoStateStrategy _snapStrategy;
        [UnityEngine.SerializeField] private TwoStateStrategy _notSnapDragStrategy;
        [UnityEngine.SerializeField] private TwoStateStrategy _snapDragStrategy;
        /// <summary>
        /// Handle picked when the drag began; drag events act on it until the next drag starts.
        /// </summary>
        private HandleType _mode;
        private EditorRulerData _data;
        /// <summary>
        /// Which endpoint was edited last. In the non-regular modes it selects the endpoint the
        /// distance is measured from, and a double-click moves the other one.
        /// </summary>
        private bool lastInteractedWithFirstEndpoint;
        private bool _isDragging;
        private float _snapDistance;
        private RaycastSnapImprover sceneRaycastImprover;
        private SnapRulerDistance distanceDisplay;
        /// <summary>
        /// Normal of the last perpendicular or parallel mode, kept when switching back to regular
        /// so the mode button can reuse it; reset to null on each Activate.
        /// </summary>
        private Vector3? lastNormalVector;
        private RulerEditor _rulerEditor;
        /// <summary>
        /// Whether the last positioned endpoint snapped, so the view chosen after the drag ends
        /// keeps the snapped look.
        /// </summary>
        private bool pointSnapped;

        public override bool IsDragging()
        {
            return _isDragging;
        }

        /// <summary>
        /// Usable only between Activate and Deactivate, since Deactivate sets _data to null.
        /// </summary>
        private Ruler ruler => _data._ruler;

        public override void Activate(EditorRulerData data)
        {
            // Created on the first activation only and reused afterwards, so its stored
            // previous-snap state carries over between activations.
            if (sceneRaycastImprover == null)
            {
                sceneRaycastImprover = new RaycastSnapImprover(_polygonRaycaster);
            }
            // Both endpoints start with the not-snapped, not-dragging look.
            data._rulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;
            data._rulerVisualizator.SecondEndpointStrategy = _notSnapStrategy;
            _dragMotion.MotionStartEvent += MotionStartHandler;
            _dragMotion.MotionEvent += DragMotionEventHandler;
            _dragMotion.MotionStopEvent += DragStopHandler;

            _dragMotion.enabled = true;

            // Must be set before any use of ruler below, since that property reads _data._ruler.
            _data = data;

            _doubleClickMotion.MotionEvent += DoubleClickMotionHandler;
            _doubleClickMotion.enabled = true;

            _clickMotion.MotionEvent += ClickMotionHandler;

            lastNormalVector = null;

            distanceDisplay = new SnapRulerDistance(_data._ruler);
            ruler.CurrentDisplayLogic = distanceDisplay;

            // Every activation starts with regular middle points at the segment centre and a
            // default mode point, so a mode chosen before is not carried in.
            var firstEndpoint = new Endpoint(ruler.first.pos);
            var secondEndpoint = new Endpoint(ruler.second.pos);
            ModePoint dummy = new ModePoint();
            (MiddlePoint firstMidPoint, MiddlePoint secondeMidPoint) = GetMiddlePointsRegular(firstEndpoint.pos, secondEndpoint.pos);
            SetPoints(firstEndpoint, secondEndpoint, null, firstMidPoint, secondeMidPoint, dummy);

            data._rulerVisualizator.Show = true;

            // The mode button is wired only if ControlPerpenducularButton was called before this
            // and the editor has a button container; Deactivate checks the same condition to
            // unwire it.
            if (_rulerEditor != null && _rulerEditor.perpendicularModeBtnContainer != null)
            {
                _rulerEditor.perpendicularModeBtnContainer.SetActive(true);
                _rulerEditor.perpendicularModeBtn.onClick.AddListener(SwitchToNextMode);
                RefreshPerpendicularModeBtnText();
                ruler.subMode.OnChanged += HandleSubmodeChanged;
            }
        }

        /// <summary>
        /// Undoes Activate: it unsubscribes every handler, resets the ruler's middle and mode
        /// points to defaults, and clears colours, helpers and the snap label. It also disables the
        /// drag and double-click motions and drops any text position override.
        /// </summary>
        public override void Deactivate()
        {
            _dragMotion.MotionStartEvent -= MotionStartHandler;
            _dragMotion.MotionEvent -= DragMotionEventHandler;
            _dragMotion.MotionStopEvent -= DragStopHandler;

            _doubleClickMotion.MotionEvent -= DoubleClickMotionHandler;
            _clickMotion.MotionEvent -= ClickMotionHandler;

            SetPoints(ruler.first, ruler.second, null, default, default, default);

            _data._rulerVisualizator.SetColorOverrides();
            _data._rulerVisualizator.HideHelpers();
            distanceDisplay.HideSnapLabel();

            _dragMotion.enabled = false;
            _doubleClickMotion.enabled = false;

            ruler.OverrideTextPoistion = null;

            if (_rulerEditor != null && _rulerEditor.perpendicularModeBtnContainer != null)
            {
                _rulerEditor.perpendicularModeBtnContainer.SetActive(false);
                _rulerEditor.perpendicularModeBtn.onClick.RemoveListener(SwitchToNextMode);
                ruler.subMode.OnChanged -= HandleSubmodeChanged;
            }

            // Cleared last because every step above reads the ruler through _data; after this,
            // ruler cannot be used until the next Activate.
            _data = null;
            _isDragging = false;
        }

        /// <summary>
        /// Ignores the argument; the label is read from ruler.modePoint instead.
        /// </summary>
        private void HandleSubmodeChanged(MODE mode)
        {
            RefreshPerpendicularModeBtnText();
        }

        /// <summary>
        /// Keeps the normal only in perpendicular and parallel modes, so a regular mode point never
        /// overwrites the remembered direction.
        /// </summary>
        private void SaveNormalVector()
        {
            if (ruler.modePoint.mode == MODE.PERPENDUCULAR || ruler.modePoint.mode == MODE.PARALLEL)
            {
                lastNormalVector = ruler.modePoint.normal;
            }
        }

        /// <summary>
        /// Any mode outside the three listed falls back to the Regular label. It needs
        /// _rulerEditor, and every call site is reached only after the guarded wiring in Activate.
        /// </summary>
        private void RefreshPerpendicularModeBtnText()
        {
            string text;
            switch (ruler.modePoint.mode)
            {
                case MODE.REGULAR:
                    text = aux.UserText.GetLocalizedString("Regular");
                    break;

                case MODE.PERPENDUCULAR:
                    text = aux.UserText.GetLocalizedString("Perpendicular");
                    break;

                case MODE.PARALLEL:
                    text = aux.UserText.GetLocalizedString("Parallel");
                    break;

                default:
                    text = aux.UserText.GetLocalizedString("Regular");
                    break;
            }
            _rulerEditor.perpendicularModeBtnText.text = text;
        }

        /// <summary>
        /// Must be called before Activate for the mode button to be wired there.
        /// </summary>
        public void ControlPerpenducularButton(RulerEditor rulerEditor)
        {
            _rulerEditor = rulerEditor;
        }

        /// <summary>
        /// Moves the endpoint not edited last. For example, after the first endpoint was dragged, a
        /// double-click places the second one. Nothing moves when the ray hits neither geometry nor
        /// a grid.
        /// </summary>
        private void DoubleClickMotionHandler(object sender, RayRef data)
        {
            HitData? hit = RaycastWithSnap(data);
            if (hit != null)
            {
                PositionPointAtPosition(!lastInteractedWithFirstEndpoint, false, hit.Value);
            }
        }

        /// <summary>
        /// Alt-click teleports along the ray. The scene raycast runs only while Ctrl is held,
        /// because &amp;&amp; short-circuits. The hit normal is flipped on a back-face hit.
        /// Parallel mode stays parallel with the new normal, while regular and perpendicular both
        /// become perpendicular.
        /// </summary>
        private void ClickMotionHandler(object sender, RayRef data)
        {
            if (Input.GetKey(KeyCode.LeftAlt))
            {
                Clicks3DHelper.TeleportByRay(data.ray);
            }
            else if (Input.GetKey(KeyCode.LeftControl) && SceneBuilder.Instance.Raycast(data.ray, out var hit, aux.UnityHelpers.Camera3d.farClipPlane, Clicks3DHelper.maskOnlyScene, false, SettingsService.ignoreTransparentOnClick))
            {
                Vector3 normal = hit.normal;

                if (hit.backface)
                {
                    normal = -normal;
                }
                var normalDirNorm = normal.normalized;
                if (ruler.modePoint.mode == MODE.REGULAR)
                {
                    SetPerpendicularMode(normalDirNorm);
                }
                else if (ruler.modePoint.mode == MODE.PERPENDUCULAR)
                {
                    SetPerpendicularMode(normalDirNorm);
                }
                else
                {
                    SetParallelMode(normalDirNorm);
                }
            }
        }

        /// <summary>
        /// Cycles regular, perpendicular, parallel, then regular again. It uses the remembered
        /// normal, or world up when none has been remembered yet.
        /// </summary>
        private void SwitchToNextMode()
        {
            var normalVec = lastNormalVector ?? Vector3.up;

            if (ruler.modePoint.mode == MODE.REGULAR)
            {
                SetPerpendicularMode(normalVec);
            }
            else if (ruler.modePoint.mode == MODE.PERPENDUCULAR)
            {
                SetParallelMode(normalVec);
            }
            else
            {
                SetNormalMode();
            }
        }

        /// <summary>
        /// Rebuilds the points from a default mode point instead of the ruler's, dropping its
        /// normal. lastNormalVector is left as it is, so the next cycle reuses that direction.
        /// </summary>
        private void SetNormalMode()
        {
            var (start, end, modePoint) = GetPoints(ruler.first.pos, ruler.second.pos, default, lastInteractedWithFirstEndpoint);
            SetPoints(ruler.first, ruler.second, lastInteractedWithFirstEndpoint, start, end, modePoint);
        }

        /// <summary>
        /// The mode point built here only carries the mode and normal into GetPoints. GetPoints
        /// recomputes the position from the same inputs and returns the mode point that is stored.
        /// </summary>
        private void SetPerpendicularMode(Vector3 directionNorm)
        {
            (Vector3 middlePointPos, _) = CalculatePerpendicaularPoint(ruler.first.pos, ruler.second.pos, directionNorm, lastInteractedWithFirstEndpoint);
            var modePoint = new ModePoint(MODE.PERPENDUCULAR, middlePointPos, directionNorm, lastInteractedWithFirstEndpoint);
            var (start, end, _modePoint) = GetPoints(ruler.first.pos, ruler.second.pos, modePoint, modePoint.showDistanceFromFirst);
            SetPoints(ruler.first, ruler.second, lastInteractedWithFirstEndpoint, start, end, _modePoint);
        }

        /// <summary>
        /// Same flow as SetPerpendicularMode, using the parallel construction for the mode point.
        /// </summary>
        private void SetParallelMode(Vector3 directionNorm)
        {
            (Vector3 middlePointPos, _) = CalculateParallelPoint(ruler.first.pos, ruler.second.pos, directionNorm, lastInteractedWithFirstEndpoint);
            var modePoint = new ModePoint(MODE.PARALLEL, middlePointPos, directionNorm, lastInteractedWithFirstEndpoint);
            var (start, end, _modePoint) = GetPoints(ruler.first.pos, ruler.second.pos, modePoint, modePoint.showDistanceFromFirst);
            SetPoints(ruler.first, ruler.second, lastInteractedWithFirstEndpoint, start, end, _modePoint);
        }

        /// <summary>
        /// Resolves which handle is under the ray when the drag starts. With no handle, the motion
        /// is cancelled and dragging stays off.
        /// </summary>
        private void MotionStartHandler(object sender, RayRef data)
        {
            var selectedObject = _objectPicker.GetObjectNearestToRay(data.ray);
            _mode = GetSelectPointType(_data, selectedObject);
            if (_mode == HandleType.NONE)
            {
                _dragMotion.CancelMotion();
                _isDragging = false;
            }
            else
            {
                _isDragging = true;
            }
        }

        /// <summary>
        /// Endpoint handles follow the snapped raycast, or keep their distance from the ray origin
        /// when nothing is hit. The middle handle needs a scene hit, whose surface normal sets the
        /// mode direction.
        /// </summary>
        private void DragMotionEventHandler(object sender, RayRef data)
        {
            if (_mode == HandleType.First || _mode == HandleType.Second)
            {
                var firstMoved = _mode == HandleType.First;

                var hit = RaycastWithSnap(data);
                bool drag = true;

                // let mouse ray pass throught helper
                var clearHitColoro = aux.UnityHelpers.WithAlpha(Color.black, 0);
                _data._rulerVisualizator.SetColorOverrides(null, clearHitColoro, null, clearHitColoro, null, clearHitColoro, null, clearHitColoro);
                // Endpoint drags drop any text position left over from a middle-handle drag.
                ruler.OverrideTextPoistion = null;

                if (hit != null)
                {
                    PositionPointAtPosition(firstMoved, drag, hit.Value);
                }
                else
                {
                    PositionPointInEmptySpace(firstMoved, drag, data);
                }
            }
            else if (_mode == HandleType.Middle && SceneBuilder.Instance.Raycast(data.ray, out var hit, aux.UnityHelpers.Camera3d.farClipPlane, Clicks3DHelper.maskOnlyScene, false, SettingsService.ignoreTransparentOnClick))
            {
                Vector3 normal = hit.normal;

                if (hit.backface)
                {
                    normal = -normal;
                }

                // let mouse ray pass throught helper
                var clearHitColoro = aux.UnityHelpers.WithAlpha(Color.black, 0);
                _data._rulerVisualizator.SetColorOverrides(null, clearHitColoro, null, clearHitColoro, null, clearHitColoro, null, clearHitColoro);

                var normalDirNorm = normal.normalized;
                // Regular is grouped with perpendicular, so dragging the middle handle of a
                // regular ruler turns it into perpendicular mode.
                if (ruler.modePoint.mode == MODE.REGULAR || ruler.modePoint.mode == MODE.PERPENDUCULAR)
                {
                    DragPerpendicularModeWithMiddleHandle(hit.point, normalDirNorm);
                }
                else
                {
                    DragParallelModeWithMiddleHandle(hit.point, normalDirNorm);
                }
            }
        }

        /// <summary>
        /// Projects the hit point onto the planes through each endpoint with the surface normal.
        /// The two projections differ only along the normal, so their gap is the endpoints' height
        /// difference. Example: first (0,0,0), second (3,4,0), normal up and hit (1,1,0) give
        /// (1,0,0) and (1,4,0), a distance of 4. The first endpoint is nearer its projection (1
        /// against 4 squared), so it becomes the reference.
        /// </summary>
        private void DragPerpendicularModeWithMiddleHandle(Vector3 hitPoint, Vector3 directionNorm)
        {
            var firstPlane = new Plane(directionNorm, ruler.first.pos);
            var secondePlane = new Plane(directionNorm, ruler.second.pos);

            Vector3 middle1Proj = ProjectPointToPlane(hitPoint, firstPlane);
            Vector3 middle2Proj = ProjectPointToPlane(hitPoint, secondePlane);
            var heightDir = (middle2Proj - middle1Proj).normalized;

            // The label sits at the hit point while dragging; ResumeNotDraggedView later moves it
            // to the nearest point of the final ruler.
            ruler.OverrideTextPoistion = hitPoint;
            _data._rulerVisualizator.ShowPlaneHelper(hitPoint, directionNorm);
            ruler.hitPos = hitPoint;

            lastInteractedWithFirstEndpoint = (ruler.first.pos - middle1Proj).sqrMagnitude < (ruler.second.pos - middle2Proj).sqrMagnitude;
            (Vector3 modePointPos, _) = CalculatePerpendicaularPoint(ruler.first.pos, ruler.second.pos, directionNorm, lastInteractedWithFirstEndpoint);

            var modePoint = new ModePoint(MODE.PERPENDUCULAR, modePointPos, directionNorm, lastInteractedWithFirstEndpoint);
            SetPoints(ruler.first, ruler.second, lastInteractedWithFirstEndpoint, new MiddlePoint(true, middle1Proj, heightDir), new MiddlePoint(true, middle2Proj, -heightDir), modePoint);
        }

        /// <summary>
        /// Subtracts the signed distance along the plane normal; e.g. point (1,5,0) on the plane
        /// y=2 with an upward normal gives (1,2,0). Unity's Plane constructor normalizes the
        /// normal, which this relies on.
        /// </summary>
        private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane)
        {
            return point - plane.normal * plane.GetDistanceToPoint(point);
        }

        /// <summary>
        /// Projects both endpoints onto the plane through the hit point, so the gap between the
        /// projections is their separation across the normal. Example: first (0,0,0), second
        /// (3,4,0), normal up and hit (0,1,0) give (0,1,0) and (3,1,0), a distance of 3. The first
        /// endpoint lies nearer the plane (1 against 9 squared) and becomes the reference.
        /// </summary>
        private void DragParallelModeWithMiddleHandle(Vector3 hitPoint, Vector3 directionNorm)
        {
            var plane = new Plane(directionNorm, hitPoint);

            Vector3 firstEndpointProj = ProjectPointToPlane(ruler.first.pos, plane);
            Vector3 secondEndpointProj = ProjectPointToPlane(ruler.second.pos, plane);

            ruler.OverrideTextPoistion = hitPoint;
            _data._rulerVisualizator.ShowPlaneHelper(hitPoint, directionNorm);
            ruler.hitPos = hitPoint;

            lastInteractedWithFirstEndpoint = (ruler.first.pos - firstEndpointProj).sqrMagnitude < (ruler.second.pos - secondEndpointProj).sqrMagnitude;
            (Vector3 modePointPos, _) = CalculateParallelPoint(ruler.first.pos, ruler.second.pos, directionNorm, lastInteractedWithFirstEndpoint);

            // Each direction points from a projection back to its endpoint; an endpoint lying on
            // the plane gives a zero vector.
            var normalToLine0 = (ruler.first.pos - firstEndpointProj).normalized;
            var normalToLine1 = (ruler.second.pos - secondEndpointProj).normalized;

            var modePoint = new ModePoint(MODE.PARALLEL, modePointPos, directionNorm, lastInteractedWithFirstEndpoint);
            SetPoints(ruler.first, ruler.second, lastInteractedWithFirstEndpoint, new MiddlePoint(true, firstEndpointProj, normalToLine0), new MiddlePoint(true, secondEndpointProj, normalToLine1), modePoint);
        }

        /// <summary>
        /// Keeps the endpoint at its current distance from the ray origin. For example, an endpoint
        /// 10 units from origin (0,0,0) with a unit ray direction (0.6,0,0.8) moves to (6,0,8). The
        /// HitData has neither normal nor snap, so helpers are hidden.
        /// </summary>
        private void PositionPointInEmptySpace(bool firstPoint, bool drag, RayRef data)
        {
            float normalLength;
            if (firstPoint)
            {
                normalLength = (data.ray.origin - ruler.first.pos).magnitude;
            }
            else
            {
                normalLength = (data.ray.origin - ruler.second.pos).magnitude;
            }

            var nextPos = data.ray.origin + data.ray.direction * normalLength;

            PositionPointAtPosition(firstPoint, drag, new HitData(nextPos));
        }

        /// <summary>
        /// Moves one endpoint to the hit's result and keeps the ruler's current mode point, so
        /// perpendicular and parallel modes are recomputed around the new position rather than
        /// reset.
        /// </summary>
        private void PositionPointAtPosition(bool firstPointMoved, bool drag, HitData hit)
        {
            lastInteractedWithFirstEndpoint = firstPointMoved;

            Endpoint firstEndpoint = firstPointMoved ? new Endpoint(hit.result) : ruler.first;
            Endpoint secondEndpoint = !firstPointMoved ? new Endpoint(hit.result) : ruler.second;

            var (start, end, modePoint) = GetPoints(firstEndpoint.pos, secondEndpoint.pos, ruler.modePoint, lastInteractedWithFirstEndpoint);

            // Stored so ResumeNotDraggedView can pick the matching view once the drag ends.
            pointSnapped = hit.snap != null;
            var strategy = GetPointView(drag, pointSnapped);
            if (firstPointMoved)
            {
                _data._rulerVisualizator.FirstEndpointStrategy = strategy;
            }
            else
            {
                _data._rulerVisualizator.SecondEndpointStrategy = strategy;
            }

            ToggleHelper(hit);
            SetPoints(firstEndpoint, secondEndpoint, firstPointMoved, start, end, modePoint);
        }

        /// <summary>
        /// Picks one of four endpoint looks from two flags: snapped or not, dragging or not.
        /// </summary>
        private TwoStateStrategy GetPointView(bool drag, bool snapped)
        {
            if (!snapped)
            {
                if (!drag)
                {
                    return _notSnapStrategy;
                }
                else
                {
                    return _notSnapDragStrategy;
                }
            }
            else
            {
                if (!drag)
                {
                    return _snapStrategy;
                }
                else
                {
                    return _snapDragStrategy;
                }
            }
        }

        /// <summary>
        /// Line snaps show a line helper along the snap direction and point snaps show a point
        /// helper. Without a snap, a surface normal shows a plane helper; otherwise all helpers are
        /// hidden. The snap label appears only when the snap carries text.
        /// </summary>
        private void ToggleHelper(HitData hit)
        {
            if (hit.snap != null)
            {
                var sn = hit.snap.Value;
                if (sn.IsSnappedToLine)
                {
                    _data._rulerVisualizator.ShowLineSnapHelper(hit.result, sn.snapLineDirectionNormalized.Value);
                }
                else
                {
                    _data._rulerVisualizator.ShowPointSnapHelper(hit.result);
                }
            }
            else
            {
                if (hit.normal != null)
                {
                    _data._rulerVisualizator.ShowPlaneHelper(hit.result, hit.normal.Value);
                }
                else
                {
                    _data._rulerVisualizator.HideHelpers();
                }
            }

            if (hit.snap?.snapText != null)
            {
                distanceDisplay.ShowSnapLabel(hit.result, hit.snap.Value.snapText);
            }
            else
            {
                distanceDisplay.HideSnapLabel();
            }
        }

        /// <summary>
        /// The view is restored before helpers and label are hidden, and the ruler is told of the
        /// change once, with its final points.
        /// </summary>
        private void DragStopHandler(object sender, RayRef e)
        {
            ResumeNotDraggedView();
            _data._rulerVisualizator.HideHelpers();
            distanceDisplay.HideSnapLabel();
            _data._ruler.Changed();
            _isDragging = false;
        }

        /// <summary>
        /// Recomputes the middle points from the ruler's own mode point and reference endpoint. It
        /// passes null for the last-edited flag, so no endpoint is marked as edited.
        /// </summary>
        private void ResumeNotDraggedView()
        {
            var (start, end, modePoint) = GetPoints(ruler.first.pos, ruler.second.pos, ruler.modePoint, ruler.modePoint.showDistanceFromFirst);
            SetPoints(ruler.first, ruler.second, null, start, end, modePoint);

            // Only a middle-handle drag leaves a text position here; it is moved to the nearest
            // point of the final ruler.
            if (ruler.OverrideTextPoistion != null)
            {
                ruler.OverrideTextPoistion = CalculateBestOverrideTextPosition(ruler.OverrideTextPoistion.Value, ruler.first, ruler.second, start, end);
            }

            _data._rulerVisualizator.SetColorOverrides();
            TwoStateStrategy strategy = GetPointView(false, pointSnapped);
            if (lastInteractedWithFirstEndpoint)
            {
                _data._rulerVisualizator.FirstEndpointStrategy = strategy;
            }
            else
            {
                _data._rulerVisualizator.SecondEndpointStrategy = strategy;
            }
        }

        /// <summary>
        /// Returns null when no middle point is visible, dropping the override; otherwise it
        /// returns the candidate nearest by squared distance, and the earlier candidate wins a tie.
        /// Example: text at (1,1,0), endpoints (0,0,0) and (3,4,0) and one visible middle at
        /// (1,0,0) give squared distances 2, 13 and 1, so the middle point is chosen.
        /// </summary>
        private Vector3? CalculateBestOverrideTextPosition(Vector3 currentTextPosition, Endpoint first, Endpoint second, MiddlePoint middle1, MiddlePoint middle2)
        {
            if (!middle1.visible && !middle2.visible)
            {
                return null;
            }
            Vector3? bestPos = null;
            float currentBestDistance = float.MaxValue;
            void CompareForCloserPos(Vector3 pos)
            {
                var dist = (currentTextPosition - pos).sqrMagnitude;
                if (dist < currentBestDistance)
                {
                    currentBestDistance = dist;
                    bestPos = pos;
                }
            }
            CompareForCloserPos(first.pos);
            CompareForCloserPos(second.pos);
            if (middle1.visible)
            {
                CompareForCloserPos(middle1.pos);
            }
            if (middle2.visible)
            {
                CompareForCloserPos(middle2.pos);
            }
            return bestPos;
        }

        /// <summary>
        /// UpdateDistance runs on the new values before the ruler stores them. SaveNormalVector
        /// runs after, so it reads the ruler's mode point after this update.
        /// </summary>
        private void SetPoints(Endpoint first, Endpoint second, bool? lastInteractedWithFirstEndpoint, MiddlePoint middle1, MiddlePoint middle2, ModePoint modePoint)
        {
            UpdateDistance(first, second, middle1, middle2, modePoint);
            ruler.SetPoints(first, second, lastInteractedWithFirstEndpoint, middle1, middle2, modePoint);
            SaveNormalVector();
        }

        /// <summary>
        /// Regular mode measures endpoint to endpoint. With both middle points visible, as after a
        /// middle-handle drag, it measures between them; otherwise it measures from the reference
        /// endpoint to the mode point. Example for that last case: endpoints (0,0,0) and (3,4,0),
        /// normal up and the first endpoint as reference give 4 in perpendicular mode and 3 in
        /// parallel mode.
        /// </summary>
        private void UpdateDistance(Endpoint first, Endpoint second, MiddlePoint middle1, MiddlePoint middle2, ModePoint modePoint)
        {
            Vector3 rulerDir = Vector3.zero;
            if (modePoint.mode == MODE.REGULAR)
            {
                rulerDir = first.pos - second.pos;
            }
            else if (middle1.visible && middle2.visible)
            {
                rulerDir = middle1.pos - middle2.pos;
            }
            else
            {
                rulerDir = (modePoint.showDistanceFromFirst ? first.pos : second.pos) - modePoint.pos;
            }
            distanceDisplay.SetDistance(rulerDir);
        }

        /// <summary>
        /// Any mode other than perpendicular or parallel is treated as regular.
        /// </summary>
        private static (MiddlePoint, MiddlePoint, ModePoint) GetPoints(Vector3 firstPos, Vector3 secondsPos, ModePoint modePoint, bool showDistanceFromFirst)
        {
            if (modePoint.mode == MODE.PERPENDUCULAR)
            {
                return GetPerpenducularModePoints(firstPos, secondsPos, modePoint.normal, showDistanceFromFirst);
            }
            else if (modePoint.mode == MODE.PARALLEL)
            {
                return GetParallelModePoints(firstPos, secondsPos, modePoint.normal, showDistanceFromFirst);
            }
            else
            {
                return GetRegularModePoints(firstPos, secondsPos);
            }
        }

        private static (MiddlePoint, MiddlePoint, ModePoint) GetRegularModePoints(Vector3 firstPos, Vector3 secondsPos)
        {
            (MiddlePoint firstMidPoint, MiddlePoint secondeMidPoint) = GetMiddlePointsRegular(firstPos, secondsPos);
            return (firstMidPoint, secondeMidPoint, new ModePoint());
        }

        /// <summary>
        /// Only the first middle slot is filled, at the mode point; the second is a default
        /// MiddlePoint.
        /// </summary>
        private static (MiddlePoint, MiddlePoint, ModePoint) GetParallelModePoints(Vector3 firstPos, Vector3 secondsPos, Vector3 normal, bool showDistanceFromFirst)
        {
            var (firstMidPoint, firtsVertical) = GetMiddlePointParallel(firstPos, secondsPos, normal, showDistanceFromFirst);
            var modePoint = new ModePoint(MODE.PARALLEL, firstMidPoint, normal, showDistanceFromFirst);
            return (new MiddlePoint(firstMidPoint, firtsVertical), new MiddlePoint(), modePoint);
        }

        private static (Vector3 /* middlePointPos */, Vector3 /* direction */) GetMiddlePointParallel(Vector3 first, Vector3 second, Vector3 normal, bool showDistanceFromFirst)
        {
            (Vector3 middlePointPos, Vector3 direction) = CalculateParallelPoint(first, second, normal, showDistanceFromFirst);
            return (middlePointPos, direction);
        }

        /// <summary>
        /// Swaps the endpoints relative to the perpendicular case. With fromFirst, the point lies
        /// on the normal line through the second endpoint, level with the first, so the reference
        /// endpoint's offset from it is the separation across the normal.
        /// </summary>
        private static (Vector3 /* middlePointPos */, Vector3 /* direction */) CalculateParallelPoint(Vector3 first, Vector3 second, Vector3 normalizedDirection, bool fromFirst)
        {
            if (fromFirst)
            {
                return (bCalculatePerpendicaularPoint(second, first, normalizedDirection));
            }
            else
            {
                return (bCalculatePerpendicaularPoint(first, second, normalizedDirection));
            }
        }

        /// <summary>
        /// Same layout as the parallel case: the mode point fills the first middle slot and the
        /// second slot is a default MiddlePoint.
        /// </summary>
        private static (MiddlePoint, MiddlePoint, ModePoint) GetPerpenducularModePoints(Vector3 firstPos, Vector3 secondsPos, Vector3 normal, bool showDistanceFromFirst)
        {
            var (firstMidPoint, firtsVertical) = GetMiddlePointPerpendicular(firstPos, secondsPos, normal, showDistanceFromFirst);
            var modePoint = new ModePoint(MODE.PERPENDUCULAR, firstMidPoint, normal, showDistanceFromFirst);
            return (new MiddlePoint(firstMidPoint, firtsVertical), new MiddlePoint(), modePoint);
        }

        private static (Vector3, Vector3) GetMiddlePointPerpendicular(Vector3 first, Vector3 second, Vector3 normal, bool showDistanceFromFirst)
        {
            (Vector3 middlePointPos, Vector3 direction) = CalculatePerpendicaularPoint(first, second, normal, showDistanceFromFirst);
            return (middlePointPos, direction);
        }

        /// <summary>
        /// Both middle points sit at the centre, pointing opposite ways along the segment; e.g.
        /// (0,0,0) and (2,0,0) give (1,0,0) with directions (1,0,0) and (-1,0,0). Coincident
        /// endpoints give a zero direction.
        /// </summary>
        private static (MiddlePoint, MiddlePoint) GetMiddlePointsRegular(Vector3 first, Vector3 second)
        {
            var center = (first + second) * 0.5f;
            var dir = (second - first).normalized;
            return (new MiddlePoint(true, center, dir), new MiddlePoint(true, center, -dir));
        }

        /// <summary>
        /// With fromFirst, the point lies on the normal line through the first endpoint, level with
        /// the second; otherwise the two endpoints swap roles.
        /// </summary>
        private static (Vector3 /* middlePointPos */, Vector3 /* direction */) CalculatePerpendicaularPoint(Vector3 first, Vector3 second, Vector3 normalizedDirection, bool fromFirst)
        {
            if (fromFirst)
            {
                return (bCalculatePerpendicaularPoint(first, second, normalizedDirection));
            }
            else
            {
                return (bCalculatePerpendicaularPoint(second, first, normalizedDirection));
            }
        }

        /// <summary>
        /// Moves from first along the normal by the projection of second minus first onto it; the
        /// returned direction points from that point back toward first. Example: first (0,0,0),
        /// second (3,4,0), normal up: projection 4, point (0,4,0), direction (0,-1,0). With a
        /// projection of 0, Mathf.Sign returns 1, so the direction is the normal itself.
        /// </summary>
        private static (Vector3 middlePointPos, Vector3 direction) bCalculatePerpendicaularPoint(Vector3 first, Vector3 second, Vector3 normalizedDirection)
        {
            var cosB = Vector3.Dot(second - first, normalizedDirection);
            return (first + normalizedDirection * cosB, normalizedDirection * Mathf.Sign(-cosB));
        }

        /// <summary>
        /// Candidate endpoint position: a raw point, an optional surface normal and an optional
        /// snap.
        /// </summary>
        public struct HitData
        {
            private readonly Vector3 pos;
            public readonly Vector3? normal;
            public readonly Clicks3DHelper.SnapData? snap;

            public HitData(RaycastHit hit, Clicks3DHelper.SnapData? snap = null)
            {
                pos = hit.point;
                normal = hit.normal;
                this.snap = snap;
            }

            public HitData(Vector3 point, Vector3? normal = null, Clicks3DHelper.SnapData? snap = null)
            {
                pos = point;
                this.normal = normal;
                this.snap = snap;
            }

            /// <summary>
            /// A snap's position takes precedence over the raw point.
            /// </summary>
            public Vector3 result => snap?.pos ?? pos;
        }

        /// <summary>
        /// On a polygon hit, a grid point snap wins. With a grid line snap, a point snap from the
        /// triangle improver wins; otherwise the grid line snap is used. With no grid snap, the
        /// improver's result is returned as it is. Without a polygon hit, only a grid snap can give
        /// a result, and that result has no normal.
        /// </summary>
        private HitData? RaycastWithSnap(RayRef data)
        {
            if (_polygonRaycaster.Raycast(data.ray, SettingsService.ignoreTransparentOnClick, out var polygonHitObj, out var poly0, out var poly1, out var poly2))
            {
                var hit = Clicks3DHelper.Convert(polygonHitObj);

                var gridSnap = MapGrid3d.Instance.SnapToGrids(data.ray, poly0, poly1, poly2);

                if (gridSnap.HasValue)
                {
                    var grSn = gridSnap.Value;
                    if (grSn.IsSnappedToAPoint())
                    {
                        // The improver's stored snap data is reset whenever the returned value
                        // does not come from the improver.
                        sceneRaycastImprover.ResetPreviousSnapData();
                        return new HitData(hit, Convert(gridSnap.Value));
                    }
                    else
                    {
                        HitData? hitAfterImprove = sceneRaycastImprover.SnapToTriangleOrToTrianglesIntersection(data.ray.direction, hit, poly0, poly1, poly2);
                        if (hitAfterImprove.HasValue && hitAfterImprove.Value.snap.HasValue && !hitAfterImprove.Value.snap.Value.IsSnappedToLine)
                        {
                            return hitAfterImprove;
                        }
                        else
                        {
                            sceneRaycastImprover.ResetPreviousSnapData();
                            return new HitData(hit, Convert(gridSnap.Value));
                        }
                    }
                }
                else
                {

                    return sceneRaycastImprover.SnapToTriangleOrToTrianglesIntersection(data.ray.direction, hit, poly0, poly1, poly2);
                }
            }
            else
            {
                var res = MapGrid3d.Instance.SnapToGrids(data.ray, null, null, null);
                if (res.HasValue)
                {
                    sceneRaycastImprover.ResetPreviousSnapData();
                    Clicks3DHelper.SnapData snpRes = Convert(res.Value);
                    return new HitData(snpRes.pos, snap: snpRes);
                }
            }
            sceneRaycastImprover.ResetPreviousSnapData();
            return null;
        }

        /// <summary>
        /// Point snaps carry no line direction; line snaps carry the first grid direction.
        /// </summary>
        private Clicks3DHelper.SnapData Convert(GridSnapData gridSnap)
        {
            if (gridSnap.IsSnappedToAPoint())
            {
                return new Clicks3DHelper.SnapData(gridSnap.Pos, null, GetSnapText(gridSnap));
            }
            else
            {
                return new Clicks3DHelper.SnapData(gridSnap.Pos, gridSnap.GridDir1, GetSnapText(gridSnap));
            }
        }

        /// <summary>
        /// Joins both grid names with " - ", e.g. "A" and "3" give "A - 3". With one name that name
        /// is used; with none the text is null, so ToggleHelper hides the snap label.
        /// </summary>
        private string GetSnapText(GridSnapData gridSnap)
        {
            if (gridSnap.GridName1 != null && gridSnap.GridName2 != null)
            {
                return $"{gridSnap.GridName1} - {gridSnap.GridName2}";
            }
            else
            {
                return gridSnap.GridName1 ?? gridSnap.GridName2;
            }
        }
    }
}
