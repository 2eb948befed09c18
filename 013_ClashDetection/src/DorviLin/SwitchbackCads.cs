/*
 * Sends switchback requests that ask the linked CAD application to reproduce the viewer's state:
 * selected entities, an isolate or hide operation, the camera and a six-plane section box.
 * From3dRaw, From3dIssue and From3dClash each follow the same path. They confirm a linked CAD
 * exists and refresh the switchback link. Data then gathers entities, visual operations and a
 * section box, and Convert maps them to CAD enums and CAD coordinates. The request goes out
 * through ViewerMaster.RequestCad. The returned SwitchbackResult only says whether a request was
 * sent; the CAD's answer arrives later through onResult, with a missing response reported as
 * Result.Fail. Section boxes are lists of six planes in a fixed order, two per axis, and the
 * box-building, cropping and level-bounding helpers all rely on that order.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim.Switchback;
using static vim.Marker;
using Log = amazon.lib.Log;
using Plane = vim.Marker.Plane;
using UnitTransform = vim.UnitTransform;
using EntityID = ralveto.Project.Props5.EntityID;
using VisualOperation = SceneBuilder.VisualOperation;
using VisualOperationEnum = SceneBuilder.VisualOperationEnum;
using Result = vim.Switchback.Result;

namespace DorviLin
{
    using Marker = vim.Marker;
    /// <summary>
    /// CAD commands for Switchback
    /// </summary>
    public static class SwitchbackCads
    {
        /// <summary>
        /// Shared epsilon, used to recognise planes whose normal is ±Y and to test whether the
        /// level search replaced its float.MinValue and float.MaxValue starting values.
        /// </summary>
        private const float Tolerance = 0.00001f;

        /// <summary>
        /// True only when an app type is given and it is one of the two listed. MakeSectionBox and
        /// MakeSectionBoxForClash use it to send no section box when the caller supplied no cut
        /// planes.
        /// </summary>
        internal static bool DoNotCreateAutoSections(AppType? appType) => appType.HasValue && appType is AppType.Solibri or AppType.Synchro;

        /// <summary>
        /// Creates a switchback 3d request for all viewer objects.
        /// </summary>
        public static async Task<SwitchbackResult> From3dRaw(List<EntityID> objectsToSelect,
            List<VisualOperation> visualOperations, CameraTransform camera, List<Plane> sectionCuts,
            Switchback3dSettings settings,
            Action<Result> onResult, CancellationToken cancellationToken)
        {
            // Sends the current viewer state. objectsToSelect become the request's Selected list,
            // and the entities of the last isolate operation in visualOperations become Isolated.
            // The section box comes from sectionCuts, or is built around the selection or the
            // camera.
            bool HasLinkedCad() => ViewerMaster.Instance?.HasLinkedCad() == true;

            // Adapts the CAD reply for onResult; a null response is reported as Result.Fail. This
            // runs when the reply arrives, after this method has already returned Ok.
            void ResultCallback(PlainResponse response)
            {
                onResult?.Invoke(response?.Result ?? Result.Fail);
            }

            // Without a linked CAD application there is no receiver, so nothing is built and the
            // call reports Aborted.
            if (!HasLinkedCad())
                return SwitchbackResult.Aborted;

            // The link is refreshed here, before the camera and section-box conversions below read
            // ViewerMaster's link transform.
            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            // Only the most recent Isolate or IsolateInTransparency operation is used. With no
            // such operation, Isolated stays null and the visual operation maps to None.
            var lastIsolate = Data.GetLastIsolateOperation(visualOperations);
            List<EntityID> isolated = lastIsolate != null ? await Data.GetEntitiesFromVisualOperation(lastIsolate, cancellationToken) : null;

            // Explicit sectionCuts win. Otherwise a box is built around objectsToSelect (if within
            // SelectionLimit) or the camera, unless auto sections are disabled for the linked CAD
            // type, in which case sectionBox is null.
            var sectionBox = Data.MakeSectionBox(settings, sectionCuts, objectsToSelect, camera, cancellationToken);

            // Raw views always use the AuthoringToolId version, and IsBcf is false because no
            // marker is involved.
            var commonArgs = new CommonArgs
            {
                Camera = Convert.Camera(camera),
                SectionCuts = sectionBox?.Value,
                IsBcf = false,
                Version = MarkerVersion.AuthoringToolId,
            };

            // When the link transform is marked invalid, the unit transform of the scene matching
            // the linked model is passed to ConvertPositioning on the already converted arguments.
            // If no scene matches, positions stay as converted.
            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                var unit = await Data.FindUnitTransform();
                if (unit.HasValue)
                    commonArgs.ConvertPositioning(unit.Value, false);
            }

            Log.Write($"SB7/7: Camera position after fallback transform {commonArgs.Camera.Position}");

            // The request Guid is new for every call, unlike the issue and clash variants, which
            // send the marker's GUID.
            var request1 = new From3d_Request
            {
                Guid = Guid.NewGuid().ToString(),
                Selected = await Convert.EntityId(objectsToSelect, settings, cancellationToken),
            };
            var request2 = request1;
            request2.Isolated = await Convert.EntityId(isolated, settings, cancellationToken);
            request2.VisualOperation = Convert.VisualOperationType(lastIsolate?.Op);
            request2.CommonArgs = commonArgs;

            // Checked after every await has finished, so a cancelled call sends nothing and
            // reports Cancelled instead of Ok.
            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            // RequestCad is not awaited: Ok means the request was handed over, and the outcome
            // reaches onResult through ResultCallback.
            ViewerMaster.Instance.RequestCad<From3d_Request, PlainResponse>("RpcRequest_Switchback_From3d",
                request2,
                From3d_Request.SerializeToBytes, PlainResponse.Deserialize, ResultCallback);
            return SwitchbackResult.Ok;
        }

        /// <summary>
        /// Creates a 3d request switchback for an issue.
        /// </summary>
        public static async Task<SwitchbackResult> From3dIssue(Marker marker, CameraTransform camera, List<Plane> sectionCuts,
            Switchback3dSettings settings,
            Action<Result> onResult, CancellationToken cancellationToken)
        {
            // Sends an issue marker's stored state: visual operations are read from the marker
            // itself, and the marker's GUID, version and BCF flag are carried into the request.
            bool HasLinkedCad() => ViewerMaster.Instance?.HasLinkedCad() == true;

            void ResultCallback(PlainResponse response)
            {
                onResult?.Invoke(response?.Result ?? Result.Fail);
            }

            if (!HasLinkedCad())
                return SwitchbackResult.Aborted;

            // find isolated/hidden
            var visualOperations = await Data.GetAllVisualOperationsFromMarkerAsync(marker, cancellationToken);
            // A marker without readable visual operations (null, unsupported storage format or
            // failed lookup) is treated like one with none.
            if (visualOperations == null) visualOperations = new List<VisualOperation>();

            // Aborts only when there is nothing at all to reproduce: no visual operations, no
            // section cuts and no camera.
            if (visualOperations.Count == 0 && (sectionCuts == null || sectionCuts.Count == 0))
            {
                if (camera == null)
                {
                    Log.Write("Nothing to switchback, abort without sending request");
                    return SwitchbackResult.Aborted;
                }
            }

            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            // Entities of the last operation whose Op is None are sent as Selected, and entities
            // of the last isolate operation are sent as Isolated. Either list is null when its
            // operation is missing.
            var firstOperation = Data.GetLastOperation(visualOperations, VisualOperationEnum.None);
            List<EntityID> isolated = firstOperation != null 
                ? await Data.GetEntitiesFromVisualOperation(firstOperation, cancellationToken) 
                : null;

            var lastIsolate = Data.GetLastIsolateOperation(visualOperations);
            List<EntityID> hidden = lastIsolate != null 
                ? await Data.GetEntitiesFromVisualOperation(lastIsolate, cancellationToken) 
                : null;

            // The Selected entities size the section box only when
            // IncludeAllSelectedObjectsForIssues is set; otherwise the box is built around the
            // camera target or position.
            var sectionBox = Data.MakeSectionBox(settings, sectionCuts, settings.IncludeAllSelectedObjectsForIssues? isolated: null, camera, cancellationToken);
            var cameraSwitchback = Convert.Camera(camera);
            string bcfGuid = null;
            // IsBcf is true when the marker carries a BcfGuid internal property. Markers with
            // Version above 0 are tagged AuthoringToolId and the rest LumiraId.
            var commonArgs = new CommonArgs
            {
                Camera = cameraSwitchback,
                SectionCuts = sectionBox?.Value,
                IsBcf = marker.InternalPropertyTryGet("BcfGuid", out bcfGuid),
                Version = marker.Version > 0 ? MarkerVersion.AuthoringToolId : MarkerVersion.LumiraId,
            };

            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                var unit = await Data.FindUnitTransform();
                if (unit.HasValue)
                    commonArgs.ConvertPositioning(unit.Value, false);
            }

            // The Guid comes from the marker, so repeated switchbacks of one issue send the same
            // value.
            var request1 = new From3d_Request
            {
                Guid = marker.GUID.ToString(),
                Selected = await Convert.EntityId(isolated, settings, cancellationToken),
            };
            var request2 = request1;
            request2.Isolated = await Convert.EntityId(hidden, settings, cancellationToken);
            request2.VisualOperation = Convert.VisualOperationType(lastIsolate?.Op);
            request2.CommonArgs = commonArgs;

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            ViewerMaster.Instance?.RequestCad<From3d_Request, PlainResponse>("RpcRequest_Switchback_FromIssue",
                request2,
                From3d_Request.SerializeToBytes, PlainResponse.Deserialize, ResultCallback);
            return SwitchbackResult.Ok;
        }

        /// <summary>
        /// Creates a 3d request switchback for a clash test.
        /// </summary>
        public static async Task<SwitchbackResult> From3dClash(Marker clashData, ClashPair? selectedClash, ClashSettings.Visual clashVisual,
            CameraTransform camera, List<Plane> sectionCuts,
            Switchback3dSettings settings,
            Action<Result> onResult, CancellationToken cancellationToken)
        {
            // Sends a clash marker. Either the clash named by selectedClash or every clash in the
            // marker supplies the Selected entities, and clashVisual alone decides the visual
            // operation; no Isolated list is sent.
            bool HasLinkedCad() => ViewerMaster.Instance?.HasLinkedCad() == true;

            void ResultCallback(PlainResponse response)
            {
                onResult?.Invoke(response?.Result ?? Result.Fail);
            }

            if (!HasLinkedCad())
                return SwitchbackResult.Aborted;

            // get or create switchback link in Viewer
            // to obtain viewer's offset
            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            // restore clash group entities
            if (SceneBuilder.Instance?.TreeModelSwitchback != null)
            {
                // Group entities are restored on the tree model before GetEntitiesFromClash
                // collects entities from the marker.
                await SceneBuilder.Instance.TreeModelSwitchback.RestoreClashGroupEntities(clashData);
            }

            // create clash isolated
            var clashEntities = Data.GetEntitiesFromClash(clashData, selectedClash, cancellationToken);
            // A null list (no clash data, or cancellation during collection) is logged as 0 and
            // later becomes a null Selected list.
            Log.Write($"SB: Collected {clashEntities?.Count ?? 0} clash items");

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            // Unlike MakeSectionBox, this never builds a box from the entity list or the camera;
            // it uses only the clash centre or the six given cuts.
            var sectionBox = Data.MakeSectionBoxForClash(settings, sectionCuts, selectedClash);
            // A clash may have no camera; the request then carries a null camera.
            var cameraSwitchback = camera != null? Convert.Camera(camera) : null;

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            string bcfGuid = null;
            var commonArgs = new CommonArgs
            {
                Camera = cameraSwitchback,
                SectionCuts = sectionBox?.Value,
                IsBcf = clashData.InternalPropertyTryGet("BcfGuid", out bcfGuid),
                Version = clashData.Version > 0 ? MarkerVersion.AuthoringToolId : MarkerVersion.LumiraId,
            };

            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                var unit = await Data.FindUnitTransform();
                if (unit.HasValue)
                    commonArgs.ConvertPositioning(unit.Value, false);
            }

            var request1 = new FromClash_Request
            {
                Guid = clashData.GUID.ToString(),
                Selected = await Convert.EntityId(clashEntities, settings, cancellationToken),
            };

            // The visual operation comes only from clashVisual; for example,
            // ISOLATE_IN_TRASPARENCY becomes IsolateInTransparency.
            request1.VisualOperation = Convert.ClashVisualOperation(clashVisual);
            request1.CommonArgs = commonArgs;

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            ViewerMaster.Instance.RequestCad<FromClash_Request, PlainResponse>("RpcRequest_Switchback_FromClash",
                request1,
                FromClash_Request.SerializeToBytes, PlainResponse.Deserialize, ResultCallback);
            return SwitchbackResult.Ok;
        }

        /// <summary>
        /// Selects in CAD app everything that is contained in sheet.
        /// </summary>
        public static Task<SwitchbackResult> From2d(Marker marker, vim.Vector2? position, Action<Result> onResult, CancellationToken cancellationToken)
        {
            // Sends a sheet description built from the marker's 2D sheet and 3D binding. Unlike
            // the 3D variants, it checks neither the linked CAD nor cancellation, runs
            // synchronously and returns a completed Ok task. onResult must be non-null, because
            // ResultCallback invokes it directly.
            void ResultCallback(PlainResponse response)
            {
                onResult(response?.Result ?? Result.Fail);
            }

            // The bind transform is filled only when GetBindTransform returns true, and
            // hasTransform tells sheet.create whether to use it. A null marker or sheet yields a
            // request whose Sheet is null.
            var transform = default(vim.MarkerAPI.BindTransform);
            bool hasTransform = Marker.api.GetBindTransform(marker?.bind3d, out transform);
            var request = new From2d_Request
            {
                Sheet = marker?.sheet?.create(hasTransform, transform),
            };

            ViewerMaster.Instance.RequestCad<From2d_Request, PlainResponse>("RpcRequest_Switchback_From2d",
                request,
                From2d_Request.SerializeToBytes, PlainResponse.Deserialize, ResultCallback);
            return Task.FromResult(SwitchbackResult.Ok);
        }

        /// <summary>
        /// Conversions of viewer data to switchback CAD data
        /// </summary>
        static class Convert
        {
            /// <summary>
            /// Gets Visual operation for selected clash entities.
            /// </summary>
            internal static vim.Switchback.VisualOperation ClashVisualOperation(ClashSettings.Visual visual)
            {
                // AS_IS and any value not listed here send None.
                switch (visual)
                {
                    case ClashSettings.Visual.AS_IS: return vim.Switchback.VisualOperation.None;
                    case ClashSettings.Visual.ISOLATE: return vim.Switchback.VisualOperation.Isolate;
                    case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY: return vim.Switchback.VisualOperation.IsolateInTransparency;
                    default: return vim.Switchback.VisualOperation.None;
                }
            }

            /// <summary>
            /// Gets CAD-enum value by Visual operation.
            /// </summary>
            internal static vim.Switchback.VisualOperation VisualOperationType(VisualOperationEnum? visualOperationType)
            {
                // A missing operation sends None. Unhide and UnhideAll both become Unhide,
                // Unrequire and UnrequireAll both become Unrequire, and every other value, None
                // included, reaches the default.
                if (!visualOperationType.HasValue)
                    return vim.Switchback.VisualOperation.None;

                switch (visualOperationType)
                {
                    default: return vim.Switchback.VisualOperation.None;
                    case VisualOperationEnum.Isolate: return vim.Switchback.VisualOperation.Isolate;
                    case VisualOperationEnum.IsolateInTransparency: return vim.Switchback.VisualOperation.IsolateInTransparency;
                    case VisualOperationEnum.Hide: return vim.Switchback.VisualOperation.Hide;
                    case VisualOperationEnum.Unhide:
                    case VisualOperationEnum.UnhideAll: return vim.Switchback.VisualOperation.Unhide;
                    case VisualOperationEnum.Require: return vim.Switchback.VisualOperation.Require;
                    case VisualOperationEnum.Unrequire:
                    case VisualOperationEnum.UnrequireAll: return vim.Switchback.VisualOperation.Unrequire;
                }
            }

            #region viewer->cad conversions

            /// <summary>
            /// Helper to avoid rounding errors.
            /// </summary>
            public static bool Collinear(vim.Vector3 v0, vim.Vector3 v1)
            {
                // Compares unit directions with a tolerance of 0.0001, so vectors pointing the
                // same way match and opposite ones do not. For example, (2,0,0) and (5,0,0) match,
                // but (2,0,0) and (-1,0,0) do not.
                return v0.Normalise().AlmostEqual(v1.Normalise(), 0.0001f);
            }

            /// <summary>
            /// Collinear planes had a table to intersect.
            /// So calculate the spot of intersection - a hidden vertex.
            /// Hidden vertex should lie under a viewport, on the fake floor. 
            /// </summary>
            public static bool AreConvex(vim.SPlane5 p0, vim.SPlane5 p1)
            {
                // v0 and v1 are each plane's point normal·dist, and vertex is their midpoint. For
                // opposite normals, v0 - vertex equals n0·(d0 + d1)/2, so only the sign of d0 + d1
                // matters. Along x, d0 = 3 and d1 = 1 give v0 = (-3,0,0) and vertex = (-1,0,0);
                // the difference follows n0 and the method returns false. With d0 = -2 and d1 = 1,
                // the difference points against n0 and the method returns true.
                vim.Vector3 v0 = p0.normal * p0.dist;
                vim.Vector3 v1 = p1.normal * p1.dist;
                vim.Vector3 vertex = (v0 + v1) / 2;
                bool convex = Collinear(v0 - vertex, p0.normal);
                bool _ = Collinear(v1 - vertex, p1.normal);
                return !convex;
            }

            /// <summary>
            /// For a six-plane box, each opposite pair (0,1), (2,3) and (4,5) for which AreConvex
            /// is true, meaning its distances sum to a negative value, is replaced by
            /// toMinusMarkerPlane of each plane.
            /// </summary>
            internal static WorldCuts SectionCutsViewerToWorld(ViewerCuts viewerCuts)
            {
                // Z sing added as a fix for switchback cut planes problem (G-248)
                // check if predefined box planes are lying collinearly
                // like (-1,0,-1) and (1,0,-1) - they intersect on table surface plane
                if (viewerCuts != null && viewerCuts.Value?.Count == 6)
                {
                    var planes = viewerCuts.Value;

                    if (AreConvex(planes[0], planes[1]))
                    {
                        // replace refers to the same list as planes and viewerCuts.Value, so these
                        // writes change the caller's box in place.
                        List<vim.SPlane5> replace = planes;
                        var plane_0 = MarkersHelper.toMinusMarkerPlane(planes[0].toUnityPlane()).ToSPlane5(false);
                        var plane_1 = MarkersHelper.toMinusMarkerPlane(planes[1].toUnityPlane()).ToSPlane5(false);
                        replace[0] = plane_0;
                        replace[1] = plane_1;
                    }

                    if (AreConvex(planes[2], planes[3]))
                    {
                        List<vim.SPlane5> replace = planes;
                        var plane_0 = MarkersHelper.toMinusMarkerPlane(planes[2].toUnityPlane()).ToSPlane5(false);
                        var plane_1 = MarkersHelper.toMinusMarkerPlane(planes[3].toUnityPlane()).ToSPlane5(false);
                        replace[2] = plane_0;
                        replace[3] = plane_1;
                    }

                    if (AreConvex(planes[4], planes[5]))
                    {
                        List<vim.SPlane5> replace = planes;
                        var plane_0 = MarkersHelper.toMinusMarkerPlane(planes[4].toUnityPlane()).ToSPlane5(false);
                        var plane_1 = MarkersHelper.toMinusMarkerPlane(planes[5].toUnityPlane()).ToSPlane5(false);
                        replace[4] = plane_0;
                        replace[5] = plane_1;
                    }
                }

                // Captured once before the projection, so every plane uses the same link
                // transform.
                var sw_to_unit_transform = ViewerMaster.Instance.SwitchbackLinkTransform;

                return new WorldCuts(viewerCuts?.Value.Select(p =>
                {
                    p = LoadedProject.Instance.bind3D.ConvertViewerToWorld(p); //ulink back

                    if (sw_to_unit_transform != null)                       //ulink shift
                        p = sw_to_unit_transform.TransformPlaneInv(p);      
                    //else we stay in current UWS (USE_SHIFT off)
                    //simply remove anchor binding (done just above)

                    return p;
                }).ToList());
            }

            internal static WorldCuts SectionCuts(List<Plane> sectionCuts)
            {
                // Converts marker planes to SPlane5 and sends them through the same world
                // conversion, including the opposite-pair check when there are exactly six.
                return SectionCutsViewerToWorld(new ViewerCuts(sectionCuts?
                    .Select(plane => plane.ToSPlane5(false)).ToList()));
            }

            internal static async Task<List<vim.Switchback.Entity>> EntityId(List<EntityID> selected, Switchback3dSettings settings, CancellationToken cancelToken)
            {
                // An empty list, or one larger than settings.SelectionLimit, produces no entity
                // list, so such requests carry null. For example, with a limit of 1000, 1001
                // entities send none.
                if (selected == null || selected.Count == 0 || selected.Count > settings.SelectionLimit) return null;
                Log.Write($"Selected: {selected.Count}");
                var attributes = new List<ralveto.db.AttribBase>
                {
                    ralveto.db.EntityAttributes.EvvirelAuthoringToolIdAttrib, 
                    ralveto.db.EntityAttributes.EntityPathAttrib,
                };
                // Fetches both identifying attributes for all entities in one query.
                var res = await SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(selected, attributes);
                var result = new List<vim.Switchback.Entity>(selected.Count);
                // Cancellation between items discards the partial list and returns null.
                foreach (var item in res.Items)
                {
                    if (cancelToken.IsCancellationRequested)
                        return null;

                    var entity = new vim.Switchback.Entity();
                    // Each property is matched against the two requested attributes: the
                    // authoring-tool id is read as a string, and the EntityPath blob is
                    // deserialized.
                    foreach (var p in item.Props)
                    {
                        if (p.Attrib.equals_internal(ralveto.db.EntityAttributes.EvvirelAuthoringToolIdAttrib))
                            entity.AuthoringToolId = p.Value.String;
                        else if (p.Attrib.equals_internal(ralveto.db.EntityAttributes.EntityPathAttrib))
                            entity.EntityPath = vim.EntityPath.Deserialize(p.Value.Blob);
                    }

                    // An entity is sent only if at least one identifier was found, so the result
                    // can be shorter than selected.
                    if (entity.EntityPath != null || entity.AuthoringToolId  != null)
                    result.Add(entity);
                }
                return result;
            }

            /// <summary>
            /// Converts a viewer camera to CAD space in the same order as section cuts. It builds a
            /// CameraSwitchback, converts it from viewer to world through bind3D, then applies the
            /// inverse link transform. The SB-numbered logs trace the position after each step, and
            /// a null camera gives null.
            /// </summary>
            public static vim.Switchback.CameraSwitchback Camera(CameraTransform camera)
            {
                if (camera == null)
                {
                    Log.Write(string.Format("SB: camera in issue is empty"));
                    return null;
                }

                Log.Write($"SB1/7: Camera position in Viewer: {camera.Position}, binded position: {camera.PositionBind}");
                vim.Switchback.CameraSwitchback res = new vim.Switchback.CameraSwitchback(camera);
                Log.Write($"SB2/7: CameraSwitchback position {res.Position}");

                var sw_to_unit_transform = ViewerMaster.Instance.SwitchbackLinkTransform;
                Log.Write($"SB3/7: SwitchbackLinkTransform: {sw_to_unit_transform}");
                Log.Write($"SB4/7: bind3D projectOffser: {LoadedProject.Instance.bind3D.projectOffset}");

                res = LoadedProject.Instance.bind3D.ConvertViewerToWorld(res);

                Log.Write($"SB5/7: CameraSwitchback position after bind3D {res.Position}");

                // A null or identity link transform is skipped, leaving the camera in bind3D world
                // space.
                if (sw_to_unit_transform != null && !sw_to_unit_transform.IsIdentity)
                    res = TransformExtensions.TransformCameraInv(sw_to_unit_transform, res);

                Log.Write($"SB6/7: CameraSwitchback position after SwitchbackLinkTransform {res.Position}");

                return res;
            }

            #endregion
        }

        /// <summary>
        /// Retrieve SB-data from Marker structure and ViewerMaster.
        /// </summary>
        internal static class Data
        {
            /// <summary>
            /// Gets all visual operations stored in a marker.
            /// </summary>
            public static async Task<List<VisualOperation>> GetAllVisualOperationsFromMarkerAsync(Marker marker, CancellationToken cancelToken)
            {
                // Null covers every failure: no SceneBuilder, no stored operations, a
                // storage_format other than 0, or a failed lookup, whose user_info is logged.
                if (SceneBuilder.Instance == null)
                    return null;

                if (marker?.visual_operations == null)
                    return null;

                if (marker.visual_operations.storage_format == 0)
                {
                    var result = await SceneBuilder.Instance.GetVisualOpsFromMarker(cancelToken, marker);
                    if (result.resInfo.IsOk)
                        return result.visual_operations;

                    Log.Write(result.resInfo.user_info);
                }

                return null;
            }

            /// <summary>
            /// Gets selected clash entities.
            /// </summary>
            public static List<EntityID> GetEntitiesFromClash(Marker clashData, ClashPair? clashPair, CancellationToken cancelToken)
            {
                // Entities from all chosen clash items go into one list, which is de-duplicated at
                // the end.
                var entities = new List<EntityID>();

                void AppendCachesIfExist(ClashItem item)
                {
                    if (item.cache0 != null)
                        entities.AddRange(item.cache0);

                    if (item.cache1 != null)
                        entities.AddRange(item.cache1);
                }

                // For rclash items the handler depends on IsCollideAsFirstObject; each handler is
                // called once with false and once with true, appending to entities.
                void AppendCachesIfExistR(RClashItem item)
                {
                    if(item.IsCollideAsFirstObject)
                    {
                        SceneBuilder.Handle.FirstObject(item, false, entities);
                        SceneBuilder.Handle.FirstObject(item, true, entities);
                    }else
                    {
                        SceneBuilder.Handle.Geometry(item, false, entities);
                        SceneBuilder.Handle.Geometry(item, true, entities);
                    }
                }

                // Priority is one indexed rclash item, then all rclash items, then one indexed
                // clash item, then all clash items. An out-of-range index falls through to all
                // items of the same kind when that kind exists. Without SceneBuilder.Handle, the
                // rclash branches give an empty list, and a marker with neither kind gives null.
                if(clashPair.HasValue && clashData?.rclash != null && clashPair.Value.index >= 0 && clashPair.Value.index < clashData.rclash.Items.Count)
                {
                    if (SceneBuilder.Handle != null)
                        AppendCachesIfExistR(clashData.rclash.Items[clashPair.Value.index]);
                }else if(clashData?.rclash != null)
                {
                    if (SceneBuilder.Handle != null)
                    {
                        foreach (var clash in clashData.rclash.Items)
                        {
                            // Cancellation mid-loop returns null, discarding what was gathered.
                            if (cancelToken.IsCancellationRequested)
                                return null;

                            AppendCachesIfExistR(clash);
                        }
                    }
                }else if (clashPair.HasValue && clashData?.clash != null && clashPair.Value.index >= 0 && clashPair.Value.index < clashData.clash.Items.Count)
                {
                    AppendCachesIfExist(clashData.clash.Items[clashPair.Value.index]);
                }
                else if (clashData?.clash != null)
                {
                    foreach (var clash in clashData.clash.Items)
                    {
                        if (cancelToken.IsCancellationRequested)
                            return null;

                        AppendCachesIfExist(clash);
                    }
                }
                else
                    return null;

                // Distinct removes entities shared by several clashes, so an element involved in
                // three clashes appears once.
                return entities.Distinct().ToList();
            }


            /// <summary>
            /// Gets last visual operation of the given type in a list.
            /// </summary>
            internal static VisualOperation GetLastOperation(List<VisualOperation> visualOperations,
                VisualOperationEnum operationType)
            {
                if (visualOperations == null) return null;
                // x?.Op skips null entries; with several matches, the latest in list order is
                // returned.
                var lastOperation = visualOperations.LastOrDefault(x => x?.Op == operationType);
                return lastOperation;
            }

            internal static VisualOperation GetLastIsolateOperation(List<VisualOperation> visualOperations)
            {
                if (visualOperations == null) return null;
                // Isolate and IsolateInTransparency count alike, and whichever appears later in
                // the list wins.
                return visualOperations.LastOrDefault(x => x.Op == SceneBuilder.VisualOperationEnum.Isolate || x.Op == SceneBuilder.VisualOperationEnum.IsolateInTransparency);
            }

            internal static async Task<List<EntityID>> GetEntitiesFromVisualOperation(VisualOperation visualOperation, CancellationToken cancelToken)
            {
                if (visualOperation == null) return null;
                // Resolves the operation's stored SmartSelection to entities through the tree
                // model search.
                return await GetEntitiesAsync(visualOperation.Selection);
            }

            /// <summary>
            /// Searches the entities matching a selection condition.
            /// Returns null if the search is not possible or fails.
            /// </summary>
            private static async Task<List<EntityID>> GetEntitiesAsync(SceneBuilder.SmartSelection selection)
            {
                // When TreeModelSwitchback is absent, the method logs and returns null, which
                // callers treat as no entities.
                var condition = SceneBuilder.Instance?.TreeModelSwitchback;
                if (condition == null)
                {
                    Log.Write("TreeModel is not ISwitchbackHelper");
                    return null;
                }

                // Any nonzero result code is treated as a failure and logged by its
                // TreeModelResult name.
                var (result, readyForSwitchback) = await condition.SearchCondition(selection);
                if (result != 0)
                {
                    Log.Write("Search failure: " + Enum.GetName(typeof(SceneBuilder.TreeModelResult), result));
                    return null;
                }

                return readyForSwitchback;
            }


            #region screenbox section box

            /// <summary>
			/// Creates a section box of the configured size around a position.
            /// </summary>
            private static ViewerCuts CreateSectionBoxAroundPosition(Switchback3dSettings settings, vim.Vector3 position)
            {
                // Uses the point as both min and max with a margin of half BoxSide, giving a cube
                // of side BoxSide. For example, BoxSide 10 at the converted point (1,2,3) spans x
                // -4..6, y -3..7 and z -2..8.
                var p = position.toUnity2();
                return CreateSectionBoxByMinMax(p, p, settings.BoxSide / 2);
            }

            /// <summary>
			/// Calculates section box from the summed bounds of the selected entities.
			/// Box returned has padding around requested selection.
            /// </summary>
            private static ViewerCuts CreateSectionBoxAroundSelection(Switchback3dSettings settings, List<EntityID> selection)
            {
                // Because the start values are the float extremes, the comparisons below copy bmin
                // and bmax whenever GetAABB succeeds.
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                if (SceneBuilder.Instance.TreeModel.GetAABB(selection, out var bmin, out var bmax))
                {
                    if (bmin.x < min.x) min.x = bmin.x;
                    if (bmin.y < min.y) min.y = bmin.y;
                    if (bmin.z < min.z) min.z = bmin.z;
                    if (bmax.x > max.x) max.x = bmax.x;
                    if (bmax.y > max.y) max.y = bmax.y;
                    if (bmax.z > max.z) max.z = bmax.z;
                }

                // The margin pads every side; selection bounds of x 0..2 with margin 1 give planes
                // reaching from -1 to 3.
                float margin = settings.MarginAroundSelection;
                var sectionBox = CreateSectionBoxByMinMax(min, max, margin);
                return sectionBox;
            }

            #endregion

            /// <summary>
            /// Stretches the box vertically to the nearest level elevations below and above it.
            /// Horizontal planes are found by a ±Y normal, and their heights are -normal.y·dist.
            /// The +Y plane from CreateSectionBoxByMinMax therefore gives the box bottom, with its
            /// index kept in topVertex, and the -Y plane gives the top, kept in botVertex.
            /// </summary>
            private static ViewerCuts BoundByNeighboringLevels(ViewerCuts sectionCuts)
            {
                // Uses the DB scene manager's applied levels, otherwise SceneBuilder's levels;
                // with neither, the box is returned unchanged.
                var dbLevels = Scene.vimRoot.DBScenesManager?.AppliedLevels;
                dbLevels ??= SceneBuilder.Instance?.Levels;
                var appliedLevels = dbLevels;
                if (appliedLevels == null)
                    return sectionCuts;

                int topVertex = -1;
                int botVertex = -1;
                double bot = double.MaxValue;
                double top = double.MinValue;

                int i = 0;
                foreach (var plane in sectionCuts.Value)
                {
                    if (Math.Abs(Math.Abs(plane.normal.y) - 1) < Tolerance)
                    {
                        var dist = -1 * plane.normal.y * plane.dist;
                        if (dist < bot)
                        {
                            bot = dist;
                            topVertex = i;
                        }

                        if (dist > top)
                        {
                            top = dist;
                            botVertex = i;
                        }
                    }

                    ++i;
                }

                // The range is shrunk by 10% about its middle, so levels just inside the box edges
                // still count as neighbours. For example, box y 0..10 becomes 0.5..9.5. Levels -3,
                // 0, 4 and 12 then give a ceiling of 0 (highest below 0.5) and a floor of 12
                // (lowest above 9.5), and 4 is ignored.
                var middle = (top + bot) / 2;
                top = (top - middle) * 0.9f + middle;
                bot = middle - (middle - bot) * 0.9f;

                float neigborFloor = float.MaxValue;
                float neigborCeiling = float.MinValue;
                foreach (var l in appliedLevels)
                {
                    if (l.elevation < bot && l.elevation > neigborCeiling)
                        neigborCeiling = l.elevation;
                    else if (l.elevation > top && l.elevation < neigborFloor)
                        neigborFloor = l.elevation;
                }

                // The sentinel tests detect whether any level was found; if none, that side keeps
                // its original plane.
                if (Mathf.Abs(neigborCeiling - float.MinValue) > Tolerance)
                {
                    // Converting back to the plane encoding multiplies by -normal.y. In the
                    // example, elevation 0 on the +Y bottom plane becomes dist 0, and 12 on the -Y
                    // top plane stays 12, so the box becomes y 0..12.
                    neigborCeiling *= -1 * sectionCuts.Value[topVertex].normal.y;
                    sectionCuts.Value[topVertex] = new vim.SPlane5(sectionCuts.Value[topVertex].normal, neigborCeiling);
                }

                if (Mathf.Abs(neigborFloor - float.MaxValue) > Tolerance)
                {
                    neigborFloor *= -1 * sectionCuts.Value[botVertex].normal.y;
                    sectionCuts.Value[botVertex] = new vim.SPlane5(sectionCuts.Value[botVertex].normal, neigborFloor);
                }

                return sectionCuts;
            }

            internal static WorldCuts MakeSectionBox(Switchback3dSettings settings, List<vim.Marker.Plane> sectionCuts, List<EntityID> selection, CameraTransform camera, CancellationToken cancellationToken)
            {
                // Caller-supplied cuts are used as given, with no generated box and no level
                // bounding.
                if (sectionCuts?.Count > 0)
                    return Convert.SectionCuts(sectionCuts);

                if (DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadType))
                    return null;

                // May be null when there is no usable selection and no camera.
                ViewerCuts sectionBox = MakeSectionBoxImpl(settings, selection, camera);

                // Level bounding is opt-in and applies only to generated boxes.
                if (settings.UseNeighboringLevelsHeight && sectionBox != null)
                    sectionBox = BoundByNeighboringLevels(sectionBox);

                // The labels follow the plane order of CreateSectionBoxByMinMax.
                UnityEngine.Debug.Log($"Set section cuts in Viewer:" +
                    $"\n (-1 0 0) {sectionBox?.Value[0].dist} \t (1 0 0) {sectionBox?.Value[1].dist}" +
                    $"\n (0 -1 0) {sectionBox?.Value[2].dist} \t (0 1 0) {sectionBox?.Value[3].dist}" +
                    $"\n (0 0 -1) {sectionBox?.Value[4].dist} \t (0 0 1) {sectionBox?.Value[5].dist}");

                return Convert.SectionCutsViewerToWorld(sectionBox);
            }

            private static ViewerCuts MakeSectionBoxImpl(Switchback3dSettings settings, List<EntityID> selection, CameraTransform camera)
            {
                // Selections above SelectionLimit skip the AABB query and fall back to the camera,
                // just as Convert.EntityId drops them from the request.
                if (selection!= null && selection.Count > 0 && selection.Count <= settings.SelectionLimit)
                    return CreateSectionBoxAroundSelection(settings, selection);

                // A camera target is preferred over the camera position as the box centre.
                if (camera?.IsExistTarget == true)
                    return CreateSectionBoxAroundPosition(settings, camera.Target);

                if (camera != null)
                    return CreateSectionBoxAroundPosition(settings, camera.Position);

                return null;
            }

            private static bool IsNullOrEmpty<T>(List<T> list) => list == null || list.Count == 0;
            internal static WorldCuts MakeSectionBoxForClash(Switchback3dSettings settings, List<vim.Marker.Plane> sectionCuts, ClashPair? selectedClash)
            {
                // With no cuts and auto sections disabled, no box is sent, even for a selected
                // clash.
                if (IsNullOrEmpty(sectionCuts) && DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadType))
                    return null;

                // Either selectedClash's value or a default ClashPair; it is only read inside the
                // next branch.
                var clashPair = selectedClash ?? new ClashPair();

                if (selectedClash != null)
                {
                    vim.Vector3 clashCenterPosition;
                    // The centre comes from rclash or clash depending on id1.isEvvirelClash, and
                    // is read from the marker the pair references, not from the method's
                    // arguments.
                    if (clashPair.id1.isEvvirelClash)
                        clashCenterPosition = clashPair.id1.marker.rclash.Items[clashPair.index].GetCenter(LoadedProject.Instance).ToVector3();
                    else
                        clashCenterPosition = clashPair.id1.marker.clash.Items[clashPair.index].GetCenter(LoadedProject.Instance);

                    // A BoxSide cube around the clash centre, cropped to the given cuts when there
                    // are exactly six.
                    var clashItemBox = CreateSectionBoxAroundPosition(settings, clashCenterPosition);

                    // If cropping throws, the exception is logged and the uncropped cube is used.
                    try
                    {
                        if (!IsNullOrEmpty(sectionCuts) && sectionCuts.Count == 6)
                            clashItemBox = GetCroppedSectionBox(clashItemBox, sectionCuts);
                    }
                    catch (Exception e)
                    {
                        Log.Write($"Exception occured during the intersection calculating between inner and outer clashes. Using the default. Exception: {e}");
                    }

                    return Convert.SectionCutsViewerToWorld(clashItemBox);
                }

                // Without a selected clash, exactly six cuts are passed through, and any other
                // count returns null.
                if (!IsNullOrEmpty(sectionCuts) && sectionCuts.Count == 6)
                {
                    return Convert.SectionCutsViewerToWorld(new ViewerCuts(sectionCuts.Select(p => p.ToSPlane5(false)).ToList()));
                }

                // Turns both boxes into min and max corners, passes them to
                // CameraHelper.IntersectAabb, and rebuilds a box with no margin from the corners
                // it returns.
                ViewerCuts GetCroppedSectionBox(ViewerCuts clashItemBox, List<Plane> clashGroupBox)
                {
                    GetMinMaxBySectionBox(clashGroupBox.Select(x => x.toUnityPlane()).ToList(), out var outerMin, out var outerMax);
                    GetMinMaxBySectionBox(clashItemBox.Value.Select(x => x.toUnityPlane()).ToList(), out var innerMin, out var innerMax);

                    CameraHelper.IntersectAabb(innerMin, innerMax, outerMin, outerMax, out var sectionMin, out var sectionMax);
                    return CreateSectionBoxByMinMax(sectionMin, sectionMax);
                }

                return null;
            }

            /// <summary>
			/// Calculates box from min and max bounds with a margin.
            /// </summary>
            private static ViewerCuts CreateSectionBoxByMinMax(Vector3 aabbMin, Vector3 aabbMax, float margin = 0)
            {
                // The plane order is fixed: -X, +X, -Y, +Y, -Z, +Z. A negative-normal plane stores
                // max + margin and a positive-normal one stores -min + margin. For example, min
                // (0,0,0) and max (2,4,6) with margin 1 give dists 3, 1, 5, 1, 7, 1.
                return new ViewerCuts(new List<vim.SPlane5>()
                {
                    new vim.SPlane5(normal: new vim.Vector3 { x = -1, y = 0, z = 0 }, dist: aabbMax.x + margin),
                    new vim.SPlane5(normal: new vim.Vector3 { x = 1, y = 0, z = 0 }, dist: -aabbMin.x + margin),
                    new vim.SPlane5(normal: new vim.Vector3 { x = 0, y = -1, z = 0 }, dist: aabbMax.y + margin),
                    new vim.SPlane5(normal: new vim.Vector3 { x = 0, y = 1, z = 0 }, dist: -aabbMin.y + margin),
                    new vim.SPlane5(normal: new vim.Vector3 { x = 0, y = 0, z = -1 }, dist: aabbMax.z + margin),
                    new vim.SPlane5(normal: new vim.Vector3 { x = 0, y = 0, z = 1 }, dist: -aabbMin.z + margin),
                });
            }

            private static void GetMinMaxBySectionBox(List<UnityEngine.Plane> box, out Vector3 sectionMin, out Vector3 sectionMax)
            {
                // Relies on that order: the intersection of planes 0, 2 and 4 is taken as
                // sectionMax and that of 1, 3 and 5 as sectionMin. The swaps below then put each
                // axis in ascending order.
                CameraHelper.GetPlanesIntersection(box[0], box[2], box[4], out sectionMax);
                CameraHelper.GetPlanesIntersection(box[1], box[3], box[5], out sectionMin);

                if (sectionMin.x > sectionMax.x)
                    (sectionMin.x, sectionMax.x) = (sectionMax.x, sectionMin.x);

                if (sectionMin.y > sectionMax.y)
                    (sectionMin.y, sectionMax.y) = (sectionMax.y, sectionMin.y);

                if (sectionMin.z > sectionMax.z)
                    (sectionMin.z, sectionMax.z) = (sectionMax.z, sectionMin.z);

                return;
            }

            internal static async Task<UnitTransform?> FindUnitTransform()
            {
                // The direct children of EntityID.Empty are the candidates; with exactly one, its
                // unit transform is used without comparing names.
                var heads = SceneProps.Instance.GetChildren(EntityID.Empty).ToList();
                EntityID? e = null;
                if (heads.Count() == 1)
                {
                    e = heads.First();
                    Debug.Log("Use transform of single scene in project");
                }
                else
                {
                    // The linked model name is compared lowercased and without its extension, so
                    // Site01.IFC and site01.ifc both become site01.
                    var linkedFileName = Path.GetFileNameWithoutExtension(ViewerMaster.Instance.LinkedCadActiveModel.ToLowerInvariant());


                    // A head matches when the first property of its first non-empty attribute item
                    // equals that name. Otherwise its children are searched depth-first, and a
                    // non-head entity returns false at once.
                    async Task<bool> isTarget(EntityID head)
                    {
                        if (!SceneProps.Instance.IsHead(head))
                            return false;

                        var sceneAttrib = await SceneProps.Instance.GetQuickAttribValuesAsync(new List<EntityID>() { head },
                            new() { ralveto.db.EntityAttributes.EvvirelSourceFileAttrib, ralveto.db.EntityAttributes.NwSourceFileNameAttrib });
                        
                        var fileName = string.Empty;
                        foreach (var item in sceneAttrib.Items)
                        {
                            if (item.Props.Any())
                            {
                                fileName = item.Props[0].Value.String;
                                break;
                            }    
                        }

                        if (!string.IsNullOrWhiteSpace(fileName) && Path.GetFileNameWithoutExtension(fileName.ToLowerInvariant()) == linkedFileName)
                        {
                            Debug.Log("Switchback: Found unit transform for " + fileName);
                            return true;
                        }

                        foreach (var child in SceneProps.Instance.GetChildren(head))
                        {
                            if (await isTarget(child))
                                return true;
                        }
                        
                        return false;
                    };

                    // The first matching top-level entity wins; with none, the method returns
                    // null.
                    foreach (var head in heads)
                    {
                        if(await isTarget(head))
                        {
                            e = head;
                            break;
                        }
                    }
                }

                if (e.HasValue)
                    return SceneProps.Instance.GetUnitTransform(e.Value);

                return null;
            }
        }

        /// <summary>
        /// Ok means the request was dispatched, Cancelled that the token fired before dispatch, and
        /// Aborted that there was no linked CAD or nothing to send. None of the methods here return
        /// Fail.
        /// </summary>
        public enum SwitchbackResult
        {
            Ok = 0,
            Fail = 1,
            Cancelled = 2,
            Aborted = 3,
        }
    }
}
