/*
 * Places a ruler by pointing at scene geometry. The first endpoint goes where a scene ray hits a
 * surface. The second endpoint goes where a second ray, cast from that point along the surface
 * normal, hits the next surface. Activate subscribes the motion handlers and sets distance
 * display, and Deactivate unsubscribes them. A drag goes on only if it starts on one of this
 * ruler's handles. Each drag move or empty double-click then re-places the ruler through
 * DragByRay. _isDragging is shared between the placement code, the drag-stop handler and
 * IsDragging.
 */
using MotionInput;
using UnityEngine;
using MotionInput.RayCast;

namespace RulerSystem {
    public sealed class NormalStrategy : RulerEditStrategy {
        [SerializeField] private ContinuousMotionBase _dragMotion;
        [SerializeField] private TwoStateStrategy _endpointStrategy;
        [SerializeField] private MotionBase _clickMotion;
        [SerializeField] private MotionBase _doubleClickMotion;
        /// <summary>
        /// _picker tests the ruler's own handle colliders, while _sceneCaster tests scene geometry;
        /// both are created once and reused on every event.
        /// </summary>
        private RulerRaycaster _picker = new RulerRaycaster();
        private SceneRaycaster _sceneCaster = new SceneRaycaster();
        private EditorRulerData _rulerData;
        private HandleType _mode;

        /// <summary>
        /// The second ray starts this far off the surface along its normal, so it does not hit the
        /// surface it starts from.
        /// </summary>
        public const float ignoreHitOffset = 0.01f;
        
        /// <summary>
        /// Both endpoints share one endpoint strategy, and display switches to distance before any
        /// point is placed.
        /// </summary>
        public override void Activate(EditorRulerData rulerData) {
            _rulerData = rulerData;
            _rulerData._rulerVisualizator.FirstEndpointStrategy = _endpointStrategy;
            _rulerData._rulerVisualizator.SecondEndpointStrategy = _endpointStrategy;
            _rulerData._ruler.CurrentDisplayLogic = new DistanceRulerDisplayLogic(_rulerData._ruler);

            _clickMotion.MotionEvent += ClickMotionHandler;
            _dragMotion.MotionStartEvent += DragStartHandler;
            _dragMotion.MotionEvent += MotionDragHandler;
            _dragMotion.MotionStopEvent += DragStopEvent;
            _doubleClickMotion.MotionEvent += DoubleClickMotionHandler;
            _dragMotion.enabled = true;
            _doubleClickMotion.enabled = true;
            
            // Re-places the existing endpoints so their directions face each other before the
            // ruler is shown.
            SetTwoPoints(_rulerData._ruler.first.pos, _rulerData._ruler.second.pos);
            _rulerData._rulerVisualizator.Show = true;
        }

        /// <summary>
        /// Set true after a ray has placed the ruler; cleared when the drag stops or the strategy
        /// is deactivated.
        /// </summary>
        private bool _isDragging;

        void DragStopEvent(object sender, RayRef e) {
            _isDragging = false;
        }

        public override void Deactivate() {
            _dragMotion.MotionStartEvent -= DragStartHandler;
            _dragMotion.MotionEvent -= MotionDragHandler;
            _dragMotion.MotionStopEvent -= DragStopEvent;
            _clickMotion.MotionEvent -= ClickMotionHandler;
            _doubleClickMotion.MotionEvent -= DoubleClickMotionHandler;
            _doubleClickMotion.enabled = false;
            _dragMotion.enabled = false;
            _isDragging = false;
        }

        /// <summary>
        /// A press that is not on any handle of this ruler cancels the drag motion.
        /// </summary>
        private void DragStartHandler(object sender, RayRef data) {
            var go = _picker.GetObject(data.ray, SettingsService.ignoreTransparentOnClick);
            _mode = GetSelectPointType(_rulerData, go);
            if (_mode == HandleType.NONE) {
                _dragMotion.CancelMotion();
            }
        }

        private void ClickMotionHandler(object sender, RayRef data) {
            if (Input.GetKey(KeyCode.LeftAlt)) {
                Clicks3DHelper.TeleportByRay(data.ray);
            }
        }
        
        /// <summary>
        /// A double-click places the ruler only when the handle picker finds nothing under the
        /// cursor.
        /// </summary>
        private void DoubleClickMotionHandler(object sender, RayRef data) {
            var clickedObj = _picker.GetObject(data.ray, SettingsService.ignoreTransparentOnClick);
            if (!clickedObj) {
                DragByRay(data.ray);
            }
        }

        private void MotionDragHandler(object sender, RayRef data) {
            DragByRay(data.ray);
        }

        /// <summary>
        /// A scene miss leaves the ruler unchanged, and a hit exactly equal to the current first
        /// point is skipped. Example: a hit at (0,0,0) with normal (0,1,0) casts upward from
        /// (0,0.01,0). A ceiling at (0,3,0) gives a 3-unit ruler; a miss leaves one point with a
        /// direction gizmo.
        /// </summary>
        private void DragByRay(Ray ray) {

            if (_sceneCaster.Raycast(ray, out var hit, SettingsService.ignoreTransparentOnClick)) {
                
                if (Equals(hit.point, _rulerData._ruler.first.pos)) {
                    return;
                }
                
                if (CalculateSecondPoint(out var secondPoint, hit.point, hit.normal)) {
                    SetTwoPoints(hit.point, secondPoint);
                } else {
                    _rulerData._ruler.SetOnePointWithDirectionGizmo(hit.point, hit.normal);
                }
                _isDragging = true;
            }
        }
        
        /// <summary>
        /// Each endpoint's direction points at the other one: the first gets the unit vector
        /// towards the second, and the second gets its negation.
        /// </summary>
        private void SetTwoPoints(Vector3 first, Vector3 secondPoint) {
            Vector3 direction = (secondPoint - first).normalized;
            
            var f = new Endpoint(first, direction);
            var s = new Endpoint(secondPoint, -direction);
            _rulerData._ruler.SetTwoPoints(f, s, true);
        }
        
        /// <summary>
        /// On a miss, hitPoint still gets startPoint plus direction, but false is returned and the
        /// caller does not use that value.
        /// </summary>
        private bool CalculateSecondPoint(out Vector3 hitPoint, Vector3 startPoint, Vector3 direction) {

            var targetRay = new Ray(startPoint + direction * ignoreHitOffset, direction);
            bool success = _sceneCaster.Raycast(targetRay, out var hit, SettingsService.ignoreTransparentOnClick);
            hitPoint = success ? hit.point : startPoint + direction;
            
            return success;
        }

        
        public override bool IsDragging() {
            return _isDragging;
        }
    }
}
