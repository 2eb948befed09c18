/*
 * Ruler edit mode that measures the shortest distance between two scene objects picked by clicks.
 * Each click raycasts the scene and resolves the hit to a geometry entity. It then fills the first
 * or second slot and updates the selection, and clicking the already-picked entity clears both.
 * Once both slots are filled they are emptied, and a coroutine enumerates the triangle distance
 * measurement across frames, drives the progress GUI and honors cancellation. On completion the
 * ruler is set between the reported closest points, or hidden when nothing was reported.
 */
using aux;
using System;
using System.Collections;
using UnityEngine;
using static ralveto.Project;
using static ralveto.Project.Props5;

namespace RulerSystem
{
    /// <summary>
    /// Pairs a picked scene object with the geometry entity it resolved to. Both are fixed at
    /// construction.
    /// </summary>
    public class MeasureObject
    {
        public readonly NN<SceneBuilder.Obj> SelectedObj;
        public readonly EntityID Entity;

        public MeasureObject(NN<SceneBuilder.Obj> selectedObj, EntityID entity)
        {
            SelectedObj = selectedObj;
            Entity = entity;
        }
    }

    public sealed class TwoObjectsStrategy : RulerEditStrategy
    {
        [SerializeField] private MotionInput.MotionBase _motion;
        [SerializeField] private TwoStateStrategy _endpointStrategy;
        [SerializeField] private RulerProgressGUI _progressGUI;
        /// <summary>
        /// Records whether the latest click filled the first or second slot, and is passed to
        /// SetTwoPoints.
        /// </summary>
        private bool firstObjectInteractedLast = true;

        private MeasureObject firstObject;
        private MeasureObject secondObject;
        private EditorRulerData _rulerData;

        /// <summary>
        /// Raised by the progress GUI's cancel event and by Deactivate. It is read after each
        /// measurement report and reset when a measurement begins.
        /// </summary>
        private bool cancel;

        public override void Activate(EditorRulerData data)
        {
            _rulerData = data;
            _rulerData._ruler.CurrentDisplayLogic = new DistanceRulerDisplayLogic(_rulerData._ruler);
            _rulerData._rulerVisualizator.FirstEndpointStrategy = _endpointStrategy;
            _rulerData._rulerVisualizator.SecondEndpointStrategy = _endpointStrategy;
            // The ruler stays hidden until a measurement finishes.
            _rulerData._rulerVisualizator.Show = false;
            _rulerData._ruler.ShowLabel = false;
            _motion.enabled = true;
            _motion.MotionEvent += MotionEventHandler;
            _progressGUI.GuiCancelEvent += HandleCancelProgress;

            firstObject = null;
            secondObject = null;
            _motion.enabled = true;
        }

        public override void Deactivate()
        {
            _rulerData._ruler.ShowLabel = true;
            _motion.enabled = false;
            _motion.MotionEvent -= MotionEventHandler;
            _progressGUI.GuiCancelEvent -= HandleCancelProgress;

            firstObject = null;
            secondObject = null;
            // Flags any measurement still in its report loop to stop at its next check.
            HandleCancelProgress();
            _motion.enabled = false;
        }

        public override bool IsDragging()
        {
            return false;
        }

        private readonly MotionInput.RayCast.RulerRaycaster _objectPicker =
            new MotionInput.RayCast.RulerRaycaster();

        private MeasureObject GetGeometryEntityByRay(Ray ray)
        {
            if (SceneBuilder.Instance != null)
            {
                // The ray reaches the camera's far clip plane, or 10000 units when there is no 3D
                // camera.
                var ray3dLengthLimit = UnityHelpers.Camera3d?.farClipPlane ?? 10000;

                if (SceneBuilder.Instance.Raycast(ray,
                hit: out var hit,
                distance: ray3dLengthLimit,
                layerMask: Clicks3DHelper.maskOnlyScene,
                usePhysics: false,
                ignoreTransparent: SettingsService.ignoreTransparentOnClick))
                {
                    var obj = GeneralHelper.CreateNN(hit.obj as SceneBuilder.Obj);
                    if (obj != null)
                    {
                        var entity =
                            SceneBuilder.Instance.TreeModel.EntityIDbyObj(
                            obj.Value.nn,
                            SelectionResolver.SelectionResolutionType.Geometry);

                        // Only hits that resolve to a non-empty geometry entity produce a
                        // MeasureObject. Anything else returns null.
                        if (entity.IsEmpty == false)
                        {
                            return new MeasureObject(obj.Value, entity);
                        }
                    }
                }
            }

            return null;
        }

        private void MotionEventHandler(object sender, MotionInput.RayRef data)
        {
            // Holding left Alt teleports along the ray instead of picking.
            if (Input.GetKey(KeyCode.LeftAlt))
            {
                Clicks3DHelper.TeleportByRay(data.ray);
            }
            else
            {
                // Selection changes while picking are held in this scope, which only blocks updates and events,
                // so picking objects to measure does not act as a visual edit.
                using (var suppressHistoryAndChanged = new SceneBuilder.CollectChangedVisualState(onlyBlockUpdateAndEvents: true))
                {
                    var nextObject = GetGeometryEntityByRay(data.ray);

                    if (nextObject != null)
                    {
                        if (firstObject == null && secondObject == null)
                        {
                            firstObject = nextObject;
                            firstObjectInteractedLast = true;

                            // The first pick replaces the whole selection with this entity.
                            SceneBuilder.Instance?.TreeModel.UnSelectedAll();
                            SceneBuilder.Instance?.TreeModel.SetIsSelected(nextObject.Entity, true);
                        }
                        else
                        {
                            if (firstObject != null && secondObject != null)
                            {
                                // Both slots are cleared right after a pair is completed, so
                                // finding both filled here is logged and reset.
                                Debug.LogError("unexpected");
                                firstObject = null;
                                secondObject = null;
                            }
                            else
                            {
                                // Exactly one slot is filled at this point, and first is that
                                // object, whichever slot holds it.
                                var first = firstObject ?? secondObject;

                                if (first != null)
                                {
                                    // Picking the same entity again cancels: both slots are
                                    // emptied and the selection is cleared.
                                    if (first.Entity.Equals(nextObject.Entity))
                                    {
                                        firstObject = null;
                                        secondObject = null;
                                        SceneBuilder.Instance?.TreeModel.UnSelectedAll();
                                    }
                                    else
                                    {
                                        SceneBuilder.Instance?.TreeModel.SetIsSelected(nextObject.Entity, true);

                                        // The new object goes into the empty slot, and the flag
                                        // records which slot that was.
                                        if (secondObject == null)
                                        {
                                            secondObject = nextObject;
                                            firstObjectInteractedLast = false;
                                        }
                                        else
                                        {
                                            firstObject = nextObject;
                                            firstObjectInteractedLast = true;
                                        }
                                    }
                                }
                                else
                                    Debug.LogError("unexpected");
                            }
                        }
                    }
                }
                
                // This runs after the selection scope has closed. The slots are cleared before the
                // coroutine starts, so the next click begins a new pair.
                if (firstObject != null && secondObject != null)
                {
                    var first = GeneralHelper
                    .CreateNN(firstObject).Value;

                    var second = GeneralHelper
                    .CreateNN(secondObject).Value;

                    firstObject = null;
                    secondObject = null;

                    StartCoroutine(CalculateDistance(first, second));
                }
            }
        }

        private IEnumerator CalculateDistance(NN<MeasureObject> first, NN<MeasureObject> second)
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            cancel = false;
            _progressGUI.Visible = true;
            _progressGUI.SetProgress(0);
            // Reports are pulled one per frame. Each report overwrites data, so the last one holds
            // the final closest points and progress.
            var progress = TrianglesHelper.MeasureDistance(first, second);
            TrianglesHelper.TotalOutput data = new TrianglesHelper.TotalOutput();
            var gotValue = false;
            foreach (var report in progress)
            {
                yield return new WaitForEndOfFrame();
                // On cancel, the selection is cleared under the same update-blocking scope, the
                // GUI is hidden and the helper is disposed. The ruler is left as it was.
                if (cancel)
                {
                    using var suppressHistoryAndChanged = new SceneBuilder.CollectChangedVisualState(onlyBlockUpdateAndEvents: true);
                    SceneBuilder.Instance?.TreeModel.UnSelectedAll();
                    ExitFromProgressGui();
                    TrianglesHelper.Dispose();
                    yield break;
                }
                data = report;
                gotValue = true;
                _progressGUI.SetProgress(data.progress);
            }
            yield return null;

            ExitFromProgressGui();
            // No reports means no distance, so the warning is logged and the selection is cleared.
            if (gotValue == false)
            {
                Debug.LogWarning("Cannot measure distance. Most likely one of the object is Point Cloud");
                SceneBuilder.Instance?.TreeModel.UnSelectedAll();
            }
            // The label and visualizer follow gotValue, and SetTwoPoints still runs. With no
            // reports it receives the points of a default TotalOutput.
            _rulerData._ruler.ShowLabel = gotValue;
            _rulerData._rulerVisualizator.Show = gotValue;
            _rulerData._ruler.SetTwoPoints(
            new Endpoint(data.minPoint1),
            new Endpoint(data.minPoint2),
            firstObjectInteractedLast);
        }
        
        /// <summary>
        /// Only sets the flag. The running coroutine performs the cleanup.
        /// </summary>
        private void HandleCancelProgress()
        {
            cancel = true;
        }

        private void ExitFromProgressGui()
        {
            _progressGUI.Visible = false;
        }
    }
}
