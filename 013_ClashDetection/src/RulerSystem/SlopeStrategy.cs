/*
 * Ruler edit mode that places a one-point ruler on a surface and orients a direction gizmo down
 * its slope. Activate takes the ruler data, configures the visualizer and subscribes the click,
 * double-click and drag handlers. Deactivate removes those subscriptions, so the two are called in
 * pairs. A double click, or a drag that starts on a handle, casts the ray, finds a point and a
 * downhill direction, and updates the ruler. In regular mode the direction comes from the hit
 * normal. In pipe mode, toggled by an optional editor button, it comes from a nearby-triangle
 * caster.
 */
using UnityEngine;

namespace RulerSystem
{
    public sealed class SlopeStrategy : RulerEditStrategy
    {
        [SerializeField] private MotionInput.MotionBase _clickMotion;
        [SerializeField] private MotionInput.MotionBase _doubleClickMotion;
        [SerializeField] private MotionInput.ContinuousMotionBase _dragMotion;
        [SerializeField] private TwoStateStrategy _notSnapStrategy;
        [SerializeField] private Material _ignoreDepthMaterial;
        
        private readonly MotionInput.RayCast.RulerRaycaster _objectPicker = new MotionInput.RayCast.RulerRaycaster();
        
        private readonly MotionInput.RayCast.PolygonRaycaster _polygonRaycaster = new MotionInput.RayCast.PolygonRaycaster();

        private enum SlopeMode { REGULAR, PIPE }
        private HandleType _mode;
        private EditorRulerData _data;
        private DirectionByNearbyTriangles pipeSlopeCaster;
        /// <summary>
        /// A unit vector whose y component reaches this magnitude counts as vertical. Flat ground
        /// (normal straight up) or a vertical gradient therefore yields no slope.
        /// </summary>
        private const float SlopeThreshold = 0.9999f;
        /// <summary>
        /// Set only after a drag step places the ruler, and cleared on drag stop and on
        /// deactivation.
        /// </summary>
        private bool _isDragging;
        private SlopeMode current;
        private RulerEditor _rulerEditor;

        public override bool IsDragging()
        {
            return _isDragging;
        }

        /// <summary>
        /// Valid only between Activate and Deactivate, because Deactivate sets _data to null.
        /// </summary>
        private Ruler ruler => _data._ruler;

        /// <summary>
        /// Stores the editor whose slope-mode button Activate shows and wires. Without it the
        /// button stays untouched.
        /// </summary>
        public void ControlModeButton(RulerEditor rulerEditor)
        {
            _rulerEditor = rulerEditor;
        }

        public override void Activate(EditorRulerData data)
        {
            // Created once and reused across activations. It casts through the same polygon
            // raycaster as regular mode.
            if (pipeSlopeCaster == null)
            {
                pipeSlopeCaster = new DirectionByNearbyTriangles(_polygonRaycaster);
            }
            data._rulerVisualizator.FirstEndpointStrategy = _notSnapStrategy;
            data._rulerVisualizator.SecondEndpointStrategy = _notSnapStrategy;
            data._rulerVisualizator.LineMaterial = _ignoreDepthMaterial;
            data._rulerVisualizator.SecondEndpointMaterial = _ignoreDepthMaterial;

            _doubleClickMotion.MotionEvent += DoubleClickMotionHandler;
            _doubleClickMotion.enabled = true;

            _dragMotion.MotionStartEvent += MotionStartHandler;
            _dragMotion.MotionEvent += DragMotionEventHandler;
            _dragMotion.MotionStopEvent += DragStopHandler;

            _clickMotion.MotionEvent += ClickMotionHandler; // teleport on alt + click
            
            _dragMotion.enabled = true;
            _data = data;
            // Resets the ruler to one point at its current first position, with an upward
            // direction, before any pick is made.
            var lastPoint = _data._ruler.first.pos;
            _data._ruler.CurrentDisplayLogic = new SlopeRulerDisplayLogic(_data._ruler);
            _data._ruler.SetOnePoint(lastPoint, Vector3.up);
            data._rulerVisualizator.Show = true;
            if (_rulerEditor != null && _rulerEditor.slopeModeBtnContainer != null)
            {
                _rulerEditor.slopeModeBtnContainer.SetActive(true);
                _rulerEditor.slopeModeBtn.onClick.AddListener(SwitchToNextMode);
                RefreshSlopeModeBtnText();
            }
        }

        public override void Deactivate()
        {
            // UpdateRuler can hide the label, so leaving this mode turns it back on.
            _data._ruler.ShowLabel = true;
            
            // These removals mirror the subscriptions in Activate. Missing one would leave a
            // handler firing after _data is null.
            _dragMotion.MotionStartEvent -= MotionStartHandler;
            _dragMotion.MotionEvent -= DragMotionEventHandler;
            _dragMotion.MotionStopEvent -= DragStopHandler;
            _clickMotion.MotionEvent -= ClickMotionHandler;

            _doubleClickMotion.MotionEvent -= DoubleClickMotionHandler;
            _doubleClickMotion.enabled = false;
            
            _dragMotion.enabled = false;
            _data = null;
            _isDragging = false;
            
            pipeSlopeCaster?.Clear();
            
            
            if (_rulerEditor != null && _rulerEditor.slopeModeBtnContainer != null)
            {
                _rulerEditor.slopeModeBtnContainer.SetActive(false);
                _rulerEditor.slopeModeBtn.onClick.RemoveListener(SwitchToNextMode);
            }
        }
        
        private void SwitchToNextMode()
        {
            // Toggles between the two modes. current is not reset on deactivation, so the choice
            // carries into the next activation.
            current = current == SlopeMode.PIPE ? SlopeMode.REGULAR : SlopeMode.PIPE;
            RefreshSlopeModeBtnText();
        }

        private void RefreshSlopeModeBtnText()
        {
            string text;
            switch (current)
            {
                case SlopeMode.REGULAR:
                    text = aux.UserText.GetLocalizedString("Regular slope");
                    break;
                case SlopeMode.PIPE:
                    text = aux.UserText.GetLocalizedString("Pipe slope");
                    break;
                default:
                    text = aux.UserText.GetLocalizedString("Regular slope");
                    break;
            }

            // Requires _rulerEditor. This is only reached after Activate or a button click has
            // confirmed that the editor and container exist.
            _rulerEditor.slopeModeBtnText.text = text;
        }

        private void DragStopHandler(object sender, MotionInput.RayRef e)
        {
            _isDragging = false;
        }

        private void DoubleClickMotionHandler(object sender, MotionInput.RayRef data)
        {
            // A double click starts fresh: the pipe caster's state is cleared and extra casts are
            // allowed. Changed is raised even if nothing was placed.
            pipeSlopeCaster?.Clear();
            PositionSlope(data.ray, true);
            _data._ruler.Changed();
        }

        private void ClickMotionHandler(object sender, MotionInput.RayRef data)
        {
            if (Input.GetKey(KeyCode.LeftAlt))
            {
                Clicks3DHelper.TeleportByRay(data.ray);
            }
        }

        private void MotionStartHandler(object sender, MotionInput.RayRef data)
        {
            var obj = _objectPicker.GetObject(data.ray, SettingsService.ignoreTransparentOnClick);
            // A drag proceeds only when the press lands on an editable handle. Otherwise the drag
            // motion is cancelled.
            _mode = GetSelectPointType(_data, obj);
            if (_mode == HandleType.NONE)
            {
                _dragMotion.CancelMotion();
            }
        }

        private void DragMotionEventHandler(object sender, MotionInput.RayRef data)
        {
            if (PositionSlope(data.ray, false))
            {
                _isDragging = true;
            }
        }

        private bool PositionSlope(Ray ray, bool extraCastsAllowed)
        {
            Vector3? position;
            Vector3? dir;
            // Both branches produce a nullable position and direction. A missing position leaves
            // the ruler untouched and returns false.
            if (current == SlopeMode.PIPE)
            {
                pipeSlopeCaster.FindDirection(ray, extraCastsAllowed);
                if (pipeSlopeCaster.lastHit != null)
                {
                    position = pipeSlopeCaster.lastHit.Value.point;
                    if (pipeSlopeCaster.lastDirection != null)
                    {
                        var lastDir = pipeSlopeCaster.lastDirection.Value;
                        // An upward direction is flipped so the gizmo runs downhill. For example,
                        // (0.3, 0.1, 0) becomes (-0.3, -0.1, 0).
                        if (lastDir.y > 0f) lastDir = -lastDir;
                        dir = lastDir;
                    }
                    else dir = null;
                }
                else
                {
                    position = null;
                    dir = null;
                }
            }
            else
            {
                GetPositionAndGradient(ray, out position, out dir);
            }
            if (position != null)
            {
                UpdateRuler(position.Value, dir);
                return true;
            }
            return false;
        } 
        
        private void UpdateRuler(Vector3 pos, Vector3? gradient)
        {
            var updatedWithSlope = TryUpdateWithSlope(pos, gradient);
            if (!updatedWithSlope)
            {
                // Without a usable slope, the ruler falls back to one point facing up with its
                // label hidden.
                _data._ruler.SetOnePoint(pos, Vector3.up);
                _data._ruler.ShowLabel = false;
            }
        }
        
        private bool TryUpdateWithSlope(Vector3 pos, Vector3? gradientP)
        {
            if (gradientP != null)
            {
                var gradient = gradientP.Value.normalized;
                // Rejects a zero vector, which normalizing leaves at zero. Also rejects
                // near-vertical directions such as (0, -1, 0), where |y| = 1.
                if (!gradient.Equals(Vector3.zero) && Mathf.Abs(gradient.y) < SlopeThreshold)
                {
                    _data._ruler.SetOnePointWithDirectionGizmo(pos, gradient);
                    _data._ruler.ShowLabel = true;
                    return true;
                }
            }
            return false;
        }
        
        private bool GetPositionAndGradient(Ray ray, out Vector3? position, out Vector3? gradient)
        {
            if (_polygonRaycaster.Raycast(ray, out var hit, SettingsService.ignoreTransparentOnClick))
            {
                position = hit.point;
                // A horizontal face still returns a position, just with no gradient.
                if (Mathf.Abs(hit.normal.y) < SlopeThreshold)
                {
                    // normal × up is horizontal along the contour, and normal × that lies in the
                    // face and points downhill. Example: normal (0, 0.8, 0.6) gives (-0.6, 0, 0),
                    // then (0, -0.36, 0.48).
                    var direction = Vector3.Cross(hit.normal, Vector3.up);
                    gradient = Vector3.Cross(hit.normal, direction);
                }
                else gradient = null;
                return true;
            }

            position = null;
            gradient = null;
            return false;
        }
    }
}
