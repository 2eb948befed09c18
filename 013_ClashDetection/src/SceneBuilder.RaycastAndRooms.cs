/*
 * Answers point and ray queries against the loaded CAD scene, and sizes its memory budgets. Clash
 * markers get their location from CheckMarkerConditions, which asks FindRoomByPoint and its
 * siblings. Those cast vertical rays through raycastObjects, which searches each drawable regular
 * part with a RayCast of its own, so the shared rayCast field keeps the last scene hit. The public
 * Raycast overloads fill RaycastArgs from the defaults, cut the ray to any clipping planes, then
 * run internal_raycast over all parts and, if asked, Unity physics. The vertex overload reads the
 * triangle data that the shared rayCast left behind, so it must run directly after that cast.
 * ComputeProjectCenter groups the visible models by CAD UUID to build a scene box and a report of
 * far-apart models, and the strategy methods derive GPU and cycle-buffer memory budgets.
 */
using amazon.lib;
using RTL;
using settings;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static SceneBuilder;
using Bounds = UnityEngine.Bounds;
using matrix = UnityEngine.Matrix4x4;
using Quaternion = UnityEngine.Quaternion;
using StringBuilder = System.Text.StringBuilder;
using Time = UnityEngine.Time;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using vim;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Fills the marker props (level, room, zone, area, space, grids) at target from the loaded
    /// scene, as a clash's location is taken. With nothing loaded the props half of the tuple is
    /// null; a cancel or a failed check also returns null props.
    /// </summary>
    public async System.Threading.Tasks.Task<ValueTuple<ResultInfo, vim.Marker.Prop>> FillMarkerProp(System.Threading.CancellationToken cancellationToken, Vector3 target)
    {
        ResultInfo result;

        // With no scene loaded there is no location to tag.
        if (!SceneLoader.IsLoaded)
        {
            return new ValueTuple<ResultInfo, vim.Marker.Prop>(new ResultInfo(Result.OK), null);
        }

        // The list is made as a read prop has it, empty when no grid is near.
        var props = new vim.SMarker.Prop { GridIntersectionsInProximity = new List<SGridPair>() };

        // A cancel returns before the props are wrapped, so the caller gets the cancel result with
        // null props rather than a half-filled location.
        result = CheckMarkerConditions(cancellationToken, props, target);
        if (result.IsError)
        {
            return new ValueTuple<ResultInfo, vim.Marker.Prop>(result, null);
        }

        // The filled props are converted with vim.Marker.Prop.New only when every check succeeded.
        return new ValueTuple<ResultInfo, vim.Marker.Prop>(result, vim.Marker.Prop.New(props));
    }

    /// <summary>
    /// Sets each location field of props that the scene holds at point: the level from the
    /// project's level settings (the level above the point or the one holding it, whichever the
    /// setting prefers, the other as fallback), the room, zone, area and space found there, and
    /// the grids by the project's grid settings.
    /// </summary>
    private ResultInfo CheckMarkerConditions(System.Threading.CancellationToken cancellationToken, vim.SMarker.Prop props, Vector3 point)
    {
        // Cancellation is checked before and after the four point lookups, and not between them.
        // Each lookup casts one or two rays through the whole scene.
        if (cancellationToken.IsCancellationRequested)
        {
            return new ResultInfo(Result.Cancel);
        }

        var level = global::project.settings.VisualTabModelImpl.Instance.Level;
        // The level is set only when the setting names a valid, non-empty entity and GetLevels
        // finds levels at the point's height; otherwise props.Level is left untouched.
        if (level.LinkIdNamed.EntityId.IsValid && !level.LinkIdNamed.EntityId.IsEmpty
            && GetLevels(level.LinkIdNamed.EntityId, point.y, out var levelInside, out var levelAbove))
        {
            // With IsUseLevelAbovePoint set, levelAbove is taken and levelInside is the fallback;
            // with it cleared the order flips. If both are null, the name is null.
            props.Level = (level.IsUseLevelAbovePoint ? levelAbove ?? levelInside : levelInside ?? levelAbove)?.name;
        }

        // Each lookup gives null when it finds nothing around the point, so the matching field is
        // then null.
        props.Room = FindRoomByPoint(point)?.Name;
        props.Zone = FindZoneByPoint(point)?.Name;
        props.Area = FindAreaByPoint(point)?.Name;
        props.Space = FindSpaceByPoint(point)?.Name;

        if (cancellationToken.IsCancellationRequested)
        {
            return new ResultInfo(Result.Cancel);
        }

        // Without grids, ClosestGrid is not set and the proximity list stays the empty list made
        // in FillMarkerProp.
        if (IsExistGrids)
        {
            var grids = global::project.settings.VisualTabModelImpl.Instance.Grids;
            // Intersections are appended to the list rather than replacing it; it holds only this
            // call's entries because FillMarkerProp creates it new.
            var inProximity = FindGridsByPoint(point, getProjectGridsIntersectionCache(), grids.IsStoreGridIntersectionsInProximity, grids.ProximityOfGridIntersections, out var closestGrid);
            props.ClosestGrid = closestGrid;
            if (inProximity != null)
            {
                props.GridIntersectionsInProximity.AddRange(inProximity);
            }
        }

        return new ResultInfo(Result.OK);
    }

    // unity material events

    public static event System.Action<UnityEngine.Material> UnityMaterialCreated;
    public static event System.Action<UnityEngine.Material> UnityMaterialDestroyed;
    /// <summary>
    /// The events fire only for a non-null material and only when a handler is attached.
    /// </summary>
    private static void sendUnityMaterialCreated(UnityEngine.Material m)
    {
        if (m != null && UnityMaterialCreated != null)
        {
            UnityMaterialCreated(m);
        }
    }
    private static void sendUnityMaterialDestroyed(UnityEngine.Material m)
    {
        if (m != null && UnityMaterialDestroyed != null)
        {
            UnityMaterialDestroyed(m);
        }
    }

    // Obj Access
    //   By this way you can work with specialized accessors instead of Obj.subclass casts
    // ---

    private void GetObjAccess(ObjID id, out ObjRegularAccess objRegular, out ObjPointCloudAccess objPointCloud)
    {
        // An id is usable only when it is valid and its part index is within instanceCadParts.
        // Otherwise both accessors are built with a null part and index -1, and callers test
        // IsValid on each.
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            var ins = instanceCadParts[id.IndxInstanceCadPart];
            objRegular = new ObjRegularAccess(ins, id.IndxObj);
            objPointCloud = new ObjPointCloudAccess(ins, id.IndxObj);
        }
        else
        {
            objRegular = new ObjRegularAccess(null, -1);
            objPointCloud = new ObjPointCloudAccess(null, -1);
        }
    }
    /// <summary>
    /// Same bounds rule as GetObjAccess, but only the regular accessor is built, and its IsValid is
    /// returned.
    /// </summary>
    private bool GetObjRegularAccess(ObjID id, out ObjRegularAccess objRegular)
    {
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            var ins = instanceCadParts[id.IndxInstanceCadPart];
            objRegular = new ObjRegularAccess(ins, id.IndxObj);
        }
        else
        {
            objRegular = new ObjRegularAccess(null, -1);
        }

        return objRegular.IsValid;
    }
    /// <summary>
    /// Same bounds rule as GetObjAccess, but only the point-cloud accessor is built, and its
    /// IsValid is returned.
    /// </summary>
    private bool GetObjPointCloudAccess(ObjID id, out ObjPointCloudAccess objPointCloud)
    {
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            var ins = instanceCadParts[id.IndxInstanceCadPart];
            objPointCloud = new ObjPointCloudAccess(ins, id.IndxObj);
        }
        else
        {
            objPointCloud = new ObjPointCloudAccess(null, -1);
        }

        return objPointCloud.IsValid;
    }

    // Raycast (Underlying Render Scene code - Kernel)
    // - with optional Unity Physics Raycast
    // - with special support for moving InteractiveCamera
    // - transparency filter
    // ---

    public float RaycastDefaultDistance
    {
        // The default cast length is the main camera's far clip distance, so a default cast
        // reaches as far as the camera draws.
        get { return getMainCamera().farClipPlane; }
    }
    public int RaycastDefaultLayerMask
    {
        // Unity's default raycast layers with bit 13 cleared, so physics casts using this mask
        // skip objects on layer 13.
        get { return Physics.DefaultRaycastLayers & ~(1 << 13); }
    }
    public bool RaycastDefaultUsePhysics
    {
        get { return true; }
    }
    public bool RaycastDefaultIgnoreTransparency
    {
        get { return true; }
    }
    public RaycastArgs RaycastDefaultArgs
    {
        get
        {
            // A new args object is built on each get, so callers can change what they receive
            // without affecting later defaults.
            return new RaycastArgs { Distance = RaycastDefaultDistance, LayerMask = RaycastDefaultLayerMask, UsePhysics = RaycastDefaultUsePhysics, ignoreTransparency = RaycastDefaultIgnoreTransparency };
        }
    }

    /// <summary>
    /// Unlike the default args, transparency is taken into account here unless the caller passes
    /// true.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit, bool ignoreTransparency = false)
    {
        var args = RaycastDefaultArgs;
        args.ignoreTransparency = ignoreTransparency;
        return Raycast(ray, args, out hit);
    }
    public bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask)
    {
        var args = RaycastDefaultArgs;
        args.Distance = distance;
        args.LayerMask = layerMask;
        args.ignoreTransparency = true;
        return Raycast(ray, args, out hit);
    }
    /// <summary>
    /// Physics is switched off, so any hit comes from the scene's own parts and carries the
    /// triangle data the vertex outputs need.
    /// </summary>
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool ignoreTransparency, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)
    {
        var args = RaycastDefaultArgs;
        args.Distance = distance;
        args.LayerMask = layerMask;
        args.UsePhysics = false;
        args.ignoreTransparency = ignoreTransparency;
        return Raycast(ray, args, out hit, out vert0, out vert1, out vert2);
    }
    /// <summary>
    /// The triangle is read from rayCast.data as the cast just run left it, in part space, and
    /// moved to world space with the hit part's matrix. A point-cloud hit yields its single point
    /// three times. Any other hit, or no hit, yields zero vectors while the cast result is still
    /// returned.
    /// </summary>
    public bool Raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit, out Vector3 vert0, out Vector3 vert1, out Vector3 vert2)
    {
        var success = Raycast(ray, args, out hit);
        if (success && hit.obj is ObjRender objectRender)
        {
            GetObjAccess(objectRender.ObjId, out var obj, out var obj_pc);
            if (obj.IsValid)
            {
                vert0 = obj.instanceCadPart.matrix.MultiplyPoint3x4(rayCast.data.vert0);
                vert1 = obj.instanceCadPart.matrix.MultiplyPoint3x4(rayCast.data.vert1);
                vert2 = obj.instanceCadPart.matrix.MultiplyPoint3x4(rayCast.data.vert2);
                return success;
            }
            else if (obj_pc.IsValid)
            {
                vert0 = obj_pc.instanceCadPart.matrix.MultiplyPoint3x4(rayCast.data.vert0);
                vert1 = vert0;
                vert2 = vert0;
                return success;
            }
            else
            {
                Log.WarningOnce(3, "Unexpected nearestObj type");
                vert0 = new Vector3();
                vert1 = new Vector3();
                vert2 = new Vector3();
                return success;
            }
        }

        vert0 = new Vector3();
        vert1 = new Vector3();
        vert2 = new Vector3();
        return success;

    }
    public bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics, bool ignoreTransparent)
    {
        var args = RaycastDefaultArgs;
        args.Distance = distance;
        args.LayerMask = layerMask;
        args.UsePhysics = usePhysics;
        args.ignoreTransparency = ignoreTransparent;
        return Raycast(ray, args, out hit);
    }
    public bool Raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        // With clipping on, the ray is cut to the region left visible by the section plane or box
        // and by the map level plane before the scene is searched.
        if (Clipping)
        {
            var planes = new List<Plane>();

            if (IsSectionClipping)
            {
                if (IsClippingCube)
                {
                    planes.AddRange(clippingBoxPlanes);
                }
                else
                {
                    planes.Add(ClippingPlane);
                }
            }

            if (IsMapClipping)
            {
                // A plane with an upward normal and distance -MapClippingLevel passes through the
                // height MapClippingLevel.
                planes.Add(new Plane(Vector3.up, -MapClippingLevel));
            }

            // The ray becomes a segment of length args.Distance so each plane can trim it. A plane
            // that removes the whole segment ends the cast with no hit.
            var start = ray.origin;
            var end = ray.GetPoint(args.Distance);

            bool segmentWasClipped = false;

            // Planes are applied in turn, each one trimming the segment the previous plane left.
            for (int i = 0, n = planes.Count; i < n; i++)
            {
                var res = clippingSegmentPlane(start, end, planes[i], out var a, out var b);

                switch (res)
                {
                    case ClippingSegmentPlaneType.NO_CLIP:
                        break;
                    case ClippingSegmentPlaneType.EMPTY:
                        hit = new RaycastHitObj();
                        return false;
                    case ClippingSegmentPlaneType.SEGMENT:
                        segmentWasClipped = true;
                        start = a;
                        end = b;
                        break;
                }
            }

            if (!segmentWasClipped)
            {
                return raycast(ray, args, out hit);
            }
            else
            {
                // Example: a 100-unit ray trimmed to run from 30 to 70 units out becomes a 40-unit
                // ray from the new start. A hit 10 units along it is reported at distance 40 from
                // the original origin.
                var length = (end - start);
                var distance = length.magnitude;
                length.Normalize();

                var clippedRay = new Ray(start, length);

                args.Distance = distance;
                if (raycast(clippedRay, args, out hit))
                {
                    // The distance is re-measured from the caller's origin, so it stays a distance
                    // along the caller's own ray.
                    hit.distance = (hit.point - ray.origin).magnitude;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        else
        {
            return raycast(ray, args, out hit);
        }
    }

    private bool raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        // The scene cast runs first. A physics hit replaces it only when the scene found nothing
        // or the physics hit is at least as near.
        internal_raycast(ray, args, out hit);

        if (args.UsePhysics)
        {
            RaycastHit phyHit;
            if (Physics.Raycast(ray, out phyHit, args.Distance, args.LayerMask))
            {
                if (hit.obj == null || hit.distance >= phyHit.distance)
                {
                    // An object named InteractiveCamera is stepped over: the cast restarts 0.1
                    // past it with the remaining length, and the offset is added back. For
                    // example, a camera at 3.0 restarts the cast at 3.1, and a wall 2.0 further on
                    // is reported at 5.1. The second hit is used only if it is not the camera
                    // itself and still beats the scene hit; otherwise the scene result stands.
                    if ("InteractiveCamera".Equals(phyHit.transform.gameObject.name))
                    {
                        // Moving InteractiveCamera (architecture case)
                        float off = phyHit.distance + 0.1f;
                        var r = ray;
                        r.origin = ray.GetPoint(off);
                        if (Physics.Raycast(r, out phyHit, (args.Distance - off), args.LayerMask)
                          && (hit.obj == null || hit.distance >= phyHit.distance)
                          && !"InteractiveCamera".Equals(phyHit.transform.gameObject.name))
                        {
                            hit.obj = phyHit.transform.gameObject;
                            hit.distance = phyHit.distance + off;
                            hit.point = phyHit.point;
                            hit.normal = phyHit.normal;
                            hit.backface = false;
                        }
                    }
                    else
                    {
                        hit.obj = phyHit.transform.gameObject;
                        hit.distance = phyHit.distance;
                        hit.point = phyHit.point;
                        hit.normal = phyHit.normal;
                        hit.backface = false;
                    }
                }
            }
        }

        // Success means any object was hit, either a scene object or a physics one.
        bool success = hit.obj != null;
        return success;
    }

    /// <summary>
    /// Casts the segment from the ray origin out to args.Distance through every drawable part,
    /// using the shared rayCast. After each part's tree walk, rayCast.nearest holds the hit as a
    /// fraction of that part's segment, or a value below 0 for none.
    /// </summary>
    private void internal_raycast(Ray ray, RaycastArgs args, out RaycastHitObj hit)
    {
        // Raycast
        rayCast.layerMask = args.LayerMask;
        rayCast.ignoreTransparency = args.ignoreTransparency;

        hit = new RaycastHitObj();
        float nearest = -1;
        // The nearest id is reset once for the whole scene, not per part, so an id recorded for an
        // earlier part survives when later parts find nothing.
        rayCast.nearestObjId = new ObjID();

        var raySource = ray.origin;
        var rayTarget = ray.GetPoint(args.Distance);

        foreach (var cad in cads)
        {
            foreach (var ins in cad.instanceCadParts)
            {
                if (!ins.AccessibleDraw)
                {
                    continue;
                }

                // rayCast.nearest is reset for each part because it is read as that part's own
                // result.
                rayCast.nearest = -1;
                matrix m = ins.matrix_inverse;

                // The world segment is moved into the part's local space, where its tree and
                // triangles are stored.
                rayCast.data.raySource = m.MultiplyPoint3x4(raySource);
                rayCast.data.rayTarget = m.MultiplyPoint3x4(rayTarget);

                if (ins is InstanceCadPartRegular insRegular)
                {
                    rayCast.instanceCadPartRegular = insRegular;
                    insRegular.cadPart.tree.reportBoxCastOverlappingNodex(rayCast.bvhCallback, rayCast.data.raySource, rayCast.data.rayTarget);
                }
                else if (ins is InstanceCadPartPointCloud insPointCloud)
                {
                    rayCast.instanceCadPartPC = insPointCloud;
                    insPointCloud.cadPart.tree.reportBoxCastOverlappingNodex(rayCast.bvhCallbackPC, rayCast.data.raySource, rayCast.data.rayTarget);
                }

                if (rayCast.nearest >= 0)
                {
                    if (nearest < 0)
                    {
                        nearest = rayCast.nearest;
                    }
                    else
                    {
                        nearest *= rayCast.nearest;
                    }
                    // A hit pulls rayTarget back to the hit point, so later parts only search the
                    // stretch before the closest hit so far. For example, hits at 0.5 and then at
                    // 0.5 of the shortened segment leave rayTarget a quarter of the way out, and
                    // the product kept in nearest is 0.25.
                    rayTarget = Vector3.Lerp(ray.origin, rayTarget, rayCast.nearest);
                }
            }
        }

        if (rayCast.nearestObjId.IsValid)
        {
            hit.obj = new ObjRender(rayCast.nearestObjId);
            // The world hit point is the final, shortened target.
            hit.point = rayTarget;
            hit.distance = (hit.point - ray.origin).magnitude;
            ObjRegularAccess obj;
            ObjPointCloudAccess objPointCloud;
            GetObjAccess(rayCast.nearestObjId, out obj, out objPointCloud);
            if (obj.IsValid)
            {
                hit.backface = rayCast.data.backface;
                // The normal is moved to world space with the part matrix's vector transform and
                // then renormalised, since any scale in the matrix changes its length.
                hit.normal = obj.instanceCadPart.matrix.MultiplyVector(rayCast.data.normal);
                hit.normal.Normalize();
            }
            else if (objPointCloud.IsValid)
            {
                rayCast.data.rayTarget = rayTarget;
                // A point-cloud hit has no surface, so its normal is world up and backface stays
                // at its default.
                hit.normal = new Vector3(0, 1, 0);
            }
        }
    }

    /// <summary>
    /// Tests the ray against one given object only, ignoring every other part. Anything other than
    /// an ObjRender with a valid regular accessor returns false, so point clouds and physics
    /// objects never give a hit here.
    /// </summary>
    public bool RaycastClash(Ray ray, Obj _obj, out RaycastHitObj hit, float distance)
    {
        // A mask of -1 has every bit set, so no layer is excluded.
        rayCast.layerMask = -1;

        hit = new RaycastHitObj();

        var objectRender = _obj as ObjRender;
        if (objectRender == null)
        {
            return false;
        }

        ObjRegularAccess obj;
        if (!GetObjRegularAccess(objectRender.ObjId, out obj))
        {
            return false;
        }

        var raySource = ray.origin;
        var rayTarget = ray.GetPoint(distance);

        rayCast.nearest = -1;
        rayCast.nearestObjId = new ObjID();

        rayCast.instanceCadPartRegular = obj.instanceCadPart;

        rayCast.data.raySource = obj.instanceCadPart.matrix_inverse.MultiplyPoint3x4(raySource);
        rayCast.data.rayTarget = obj.instanceCadPart.matrix_inverse.MultiplyPoint3x4(rayTarget);

        var nearest = rayCast.intersect(obj);
        if (nearest >= 0)
        {
            // The part-space fraction is applied to the world segment. This gives the same point
            // because MultiplyPoint3x4 is an affine transform and keeps fractions along a line.
            rayTarget = Vector3.Lerp(raySource, rayTarget, nearest);

            hit.obj = _obj;
            hit.point = rayTarget;
            hit.distance = (hit.point - ray.origin).magnitude;
            hit.backface = rayCast.data.backface;

            hit.normal = obj.instanceCadPart.matrix.MultiplyVector(rayCast.data.normal);
            hit.normal.Normalize();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Reports each object that access accepts and that the segment of the given length crosses,
    /// calling accum with its id and its squared world distance from the ray origin. Only regular
    /// parts are searched. The tree is queried with the segment's bounding box, and each candidate
    /// is then confirmed by an exact intersect.
    /// </summary>
    private void raycastObjects(Ray ray, float distance, Func<ObjID, bool> access, Action<ObjID, float> accum)
    {
        var raySource = ray.origin;
        var rayTarget = ray.GetPoint(distance);

        Bounds rayMinMax;
        rayMinMax = new Bounds();
        // Box of the segment; for example, origin (0,5,0) cast 10 units down gives min (0,-5,0)
        // and max (0,5,0).
        rayMinMax.SetMinMax(raySource, raySource);
        rayMinMax.Encapsulate(rayTarget);

        InstanceCadPartRegular curInstanceCadPartRegular = null;
        Vector3 curSource = new Vector3();
        Vector3 curTarget = new Vector3();
        InstanceCadPart curInstanceSource = null;
        // A cast of its own, so the per-object test leaves the scene's last hit (rayCast) as it is.
        var objCast = new RayCast();

        Action<ObjID> perObj = id =>
        {
            if (!access(id))
            {
                return;
            }

            // The id holds the scene-wide part index, the index into instanceCadParts.
            var insPart = instanceCadParts[id.IndxInstanceCadPart];

            // The part-space segment is kept per part and recomputed only when a reported object
            // belongs to a different part than the previous one.
            if (curInstanceCadPartRegular != insPart)
            {
                switch (insPart)
                {
                    case InstanceCadPartRegular _insPart:
                        {
                            curInstanceCadPartRegular = _insPart;
                            var m = insPart.matrix_inverse;
                            curSource = m.MultiplyPoint3x4(raySource);
                            curTarget = m.MultiplyPoint3x4(rayTarget);
                            curInstanceSource = insPart;
                            break;
                        }
                }
            }

            switch (insPart)
            {
                case InstanceCadPartRegular _insPart:
                    {
                        // The object's fragments are tested in part space; the hit comes back as a
                        // fraction of the segment, or below 0 for none.
                        objCast.data.raySource = curSource;
                        objCast.data.rayTarget = curTarget;
                        var closest = objCast.intersect(new ObjRegularAccess(_insPart, id.IndxObj));
                        if (closest >= 0f)
                        {
                            var closeTarget = Vector3.Lerp(raySource, rayTarget, closest);
                            accum(id, (closeTarget - raySource).sqrMagnitude);
                        }
                        break;
                    }
            }
        };

        foreach (var cad in cads)
            foreach (var ins in cad.instanceCadParts)
            {
                if (!ins.AccessibleDraw)
                {
                    continue;
                }

                switch (ins)
                {
                    case InstanceCadPartRegular insPart:
                        {
                            // Cleared, so the first object reported moves the ray into this part's space.
                            curInstanceCadPartRegular = null;
                            // The box corners are moved into part space, because the tree is
                            // stored in local coordinates.
                            var rayMinMax_ = EntitiesFactoryCad.TransformMinMax(rayMinMax.min, rayMinMax.max, ins.matrix_inverse);
                            // The tree reports an object as (subPart, triangleIndex), its index split at bit 16.
                            insPart.cadPart.tree.reportAabbOverlappingNodex((subPart, triangleIndex) =>
                            {
                                // Example: subPart 2 and triangleIndex 5 give 2<<16|5 = 131077.
                                // Indices outside objConsts are dropped.
                                int indxObj = (subPart << 16) | triangleIndex;
                                if (indxObj >= 0 && indxObj < insPart.objConsts.Length)
                                {
                                    perObj(new ObjID(insPart.index, indxObj));
                                }
                            }, rayMinMax_.min, rayMinMax_.max);
                            break;
                        }
                }
            }
    }

    /// <summary>
    /// Finds the entity whose objects surround center vertically. A downward ray over the full
    /// scene height records, for each entity hit, its nearest squared distance. If any entity was
    /// hit, an upward ray records which entities lie above. The first entity found both below and
    /// above, in dictionary order, wins; otherwise the nearest entity below wins. With nothing
    /// below, the result is EntityID(-1,-1,0).
    /// </summary>
    private EntityID findEntityByPoint(Vector3 center, Dictionary<ObjID, EntityID> objToEntityMap)
    {
        GetAaBbObjects(out var min, out var max);
        // The full height of the scene's box, long enough to cross the whole scene from any point
        // inside it.
        var height = (max.y - min.y);

        Dictionary<EntityID, float> bottomCollided = null;
        HashSet<EntityID> topCollided = null;

        var ray = new Ray(center, Vector3.down);
        raycastObjects(ray, height, id => objToEntityMap.ContainsKey(id), (id, dist) => {
            var entityId = objToEntityMap[id];
            if (bottomCollided == null)
            {
                bottomCollided = new Dictionary<EntityID, float>();
            }
            // When an entity has several objects on the ray, only its smallest distance is kept.
            if (!bottomCollided.ContainsKey(entityId) || bottomCollided[entityId] > dist)
            {
                bottomCollided[entityId] = dist;
            }
        });

        var winnerEntityId = new EntityID(-1, -1, 0);

        if (bottomCollided != null)
        {
            ray = new Ray(center, Vector3.up);
            raycastObjects(ray, height, id => objToEntityMap.ContainsKey(id), (id, dist) => {
                var entityId = objToEntityMap[id];
                if (topCollided == null)
                {
                    topCollided = new HashSet<EntityID>();
                }
                topCollided.Add(entityId);
            });

            float minDist = -1;
            foreach (var kv in bottomCollided)
            {
                if (topCollided != null && topCollided.Contains(kv.Key))
                {
                    return kv.Key;
                }

                if (minDist < 0 || minDist > kv.Value)
                {
                    minDist = kv.Value;
                    winnerEntityId = kv.Key;
                }
            }
        }

        return winnerEntityId;
    }

    /// <summary>
    /// Maps the found entity to its room. The -1 id, or any id missing from entityToRoomMap, gives
    /// null.
    /// </summary>
    public RoomData FindRoomByPoint(Vector3 center)
    {
        var rfid = findEntityByPoint(center, objToEntityRoomMap);
        if (entityToRoomMap.TryGetValue(rfid, out var room))
        {
            return room;
        }
        else
        {
            return null;
        }
    }

    public IReadOnlyList<RoomData> Rooms => rooms;
    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToRoomsMap => linkToRoomsMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToRoomsMap => levelToRoomsMap;
    public bool IsExistRooms => rooms.Count > 0;

    /// <summary>
    /// Same path as FindRoomByPoint, but through the area maps.
    /// </summary>
    public RoomData FindAreaByPoint(Vector3 center)
    {
        var rfid = findEntityByPoint(center, objToEntityAreaMap);
        if (entityToAreaMap.TryGetValue(rfid, out var room))
        {
            return room;
        }
        else
        {
            return null;
        }
    }

    public IReadOnlyList<RoomData> Areas => areas;
    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToAreasMap => linkToAreasMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToAreasMap => levelToAreasMap;
    public bool IsExistAreas => areas.Count > 0;

    /// <summary>
    /// Same path as FindRoomByPoint, but through the space maps.
    /// </summary>
    public RoomData FindSpaceByPoint(Vector3 clashCenter)
    {
        var rfid = findEntityByPoint(clashCenter, objToEntitySpaceMap);
        if (entityToSpaceMap.TryGetValue(rfid, out var room))
        {
            return room;
        }
        else
        {
            return null;
        }
    }

    public IReadOnlyList<RoomData> Spaces => spaces;
    public IReadOnlyDictionary<EntityID, IReadOnlyList<RoomData>> LinkToSpacesMap => linkToSpacesMap;
    public IReadOnlyDictionary<LevelMem, IReadOnlyList<RoomData>> LevelToSpacesMap => levelToSpacesMap;
    public bool IsExistSpaces => spaces.Count > 0;

    /// <summary>
    /// Builds a scene box from the visible model nodes, plus a text report of models placed far
    /// apart. Nodes are sorted by ordinal CAD UUID so that nodes of one CAD sit next to each other.
    /// Each run of equal UUIDs becomes one CadInfo whose box is added to CenterFinder; for example,
    /// UUIDs A, A, B give the runs [0,2) and [2,3). With no nodes, both results are null.
    /// </summary>
    internal static (BoundingBoxXYZ, string) ComputeProjectCenter()
    {
        if (nodes_world_transform.Count == 0)
        {
            // no nodes - no logic
            return (null, null);
        }

        // sort cads
        var cads = new List<(EntitiesFactoryCad.NodeModel o, SceneTransformInfo t)>();
        foreach (var _par in nodes_world_transform)
        {
            if (!_par.Value.invisible)
                cads.Add((_par.Key as EntitiesFactoryCad.NodeModel, _par.Value));
        }

        var comp = new Comparison<(EntitiesFactoryCad.NodeModel o, SceneTransformInfo t)>(
            (x, y) => string.CompareOrdinal(x.o.cadModel.cad.prj_cad.UUID, y.o.cadModel.cad.prj_cad.UUID));

        cads.Sort(comp);

        string curCadUUID = cads[0].o.cadModel.cad.prj_cad.UUID;
        var curStart = 0;

        var centerFinder = new CenterFinder(MAX_SCENE_RAD);
        var cadInfoList = new List<CadInfo>();

        // A run closes when the UUID changes. The last run has no change after it, so it is closed
        // after the loop.
        for (int i = 1; i < cads.Count; i++)
        {
            var uuId = cads[i].o.cadModel.cad.prj_cad.UUID;
            if (curCadUUID != uuId)
            {
                var cadRi = new CadInfo(cads[curStart].o);
                var cad_box = cadRi.ComputeCadBox(cads, curStart, i);

                cadInfoList.Add(cadRi);
                centerFinder.AddBox(cad_box, cadRi);
                curCadUUID = uuId;
                curStart = i;
            }
        }

        var _p = cads[curStart];
        var _cad = _p.o;

        {
            var _cadRi = new CadInfo(_cad);
            var cad_box = _cadRi.ComputeCadBox(cads, curStart, cads.Count);

            cadInfoList.Add(_cadRi);
            centerFinder.AddBox(cad_box, _cadRi);

            // ProcessPartitions runs only after every CAD box has been added.
            var bbBox = centerFinder.ProcessPartitions();

            var res = new StringBuilder();
            if (centerFinder.HasFar)
            {
                res.AppendFormat("{0} scenes are far from each other: ", centerFinder.CountPartitions);
                res.AppendLine();

                // Every far model is listed, but of the near models only the first one printed;
                // first becomes true at that point, so later near models are skipped.
                var first = false;
                foreach (var nMod in cadInfoList)
                {
                    if (nMod.isFar || !first)
                    {
                        var pos = nMod.Center;
                        // Positions are shown in the user's length units.
                        res.Append("  '" + nMod.nodeModel.cadModel.cad.Name + "': pos: " + formatVectorToUnitString(vim.Vector3d.ConvertToNavis(pos)));
                        res.AppendLine();
                        if (!nMod.isFar)
                        {
                            first = true;
                        }
                    }
                }
            }

            // A single blank line is added before the first model that has far links, separating
            // those notes from the text above.
            bool was_nl = true;
            foreach (var nMod in cadInfoList)
            {
                if (!string.IsNullOrEmpty(nMod.FarScenesMsg))
                {

                    if (was_nl)
                    {
                        res.AppendLine();
                        was_nl = false;
                    }
                    res.Append("  model '" + nMod.nodeModel.cadModel.cad.Name + "' has far links: ");
                    res.AppendLine();
                    res.Append(nMod.FarScenesMsg);
                }
            }

            return (bbBox, res.ToString());
        }
    }

    /// <summary>
    /// Formats the three coordinates with the user's linear units and precision, followed by the
    /// unit suffix. A millimetre setting is shown in metres instead.
    /// </summary>
    private static string formatVectorToUnitString(in vim.Vector3d vec)
    {
        var settings = SettingsService.Instance.CurrentSettings;

        UnitsEnum unit = settings.LinearUnits;
        if (unit == UnitsEnum.Millimeters)
        {
            unit = UnitsEnum.Meters;
        }
        MeterAccuracyEnum meterPrecision = settings.DecimalPrecision;
        FeetAccuracyEnum feetPrecision = settings.FractionPrecision2;

        return string.Format("({0}; {1}; {2}) {3}",
                UnitsConverter.FormatLengthToString(vec.x, unit, meterPrecision, feetPrecision, false),
                UnitsConverter.FormatLengthToString(vec.y, unit, meterPrecision, feetPrecision, false),
                UnitsConverter.FormatLengthToString(vec.z, unit, meterPrecision, feetPrecision, false),
                UnitsConverter.GetCurrentUnitsSuffix(AttribBase.ValueType.DoubleLength, unit));
    }

    /// <summary>
    /// OK maps to Ok and UserCancel to Cancelled; every other value becomes Error.
    /// </summary>
    public static ResultInfo TreeModelResult2ResultInfo(SceneBuilder.TreeModelResult t)
    {
        switch (t)
        {
            case SceneBuilder.TreeModelResult.OK:
                return ResultInfo.Ok;
            case SceneBuilder.TreeModelResult.UserCancel:
                return new ResultInfo(Result.Cancelled, null, null);
            default:
                return new ResultInfo(Result.Error, null, null);
        }
    }

    /// <summary>
    /// Fine maps to OK and Cancelled to UserCancel; every other result becomes UnexpectedError.
    /// </summary>
    public static SceneBuilder.TreeModelResult ResultInfo2TreeModelResult(ResultInfo r)
    {
        switch (r.res)
        {
            case Result.Fine: return SceneBuilder.TreeModelResult.OK;
            case Result.Cancelled: return SceneBuilder.TreeModelResult.UserCancel;
            default: return SceneBuilder.TreeModelResult.UnexpectedError;
        }
    }


    // ISceneProps
    // ---

    internal ISceneProps scenePropsImpl => treeModelSceneImpl;

    // Strategy
    // ---

    private static void initCycleBufMem()
    {
        // The first call allocates the cycle buffer; later calls only reset it.
        if (strategy_cyclebuf_inited)
            CycleBuf.Reset();
        else
        {
            strategy_max_mem_buf = 100 * 1024 * 1024;
            // The capacity is the 100 MiB budget plus an eighth of it: 104857600 + 13107200 =
            // 117964800 bytes.
            CycleBuf.Init(strategy_max_mem_buf + (strategy_max_mem_buf >> 3));
            strategy_cyclebuf_inited = true;
        }
    }

    /// <summary>
    /// Derives the memory budgets from the graphics memory that SystemInfo reports in megabytes.
    /// </summary>
    private void initStrategyMem()
    {
        Log.Write(string.Format("SceneBuilder: materials: {0}/{1}", MaterialMem.globalUniqueIndex, MaterialMem.globalCount));
        Log.Write(string.Format("SceneBuilder: SystemMemorySize:{0} GraphicsMemorySize:{1}", SystemInfo.systemMemorySize, SystemInfo.graphicsMemorySize));

        // Example: 4096 MB gives 4 GiB, so the frustum maximum is 2 GiB and the total maximum 3
        // GiB. At 256 MB the GPU figure is raised to the 500 MiB floor, the frustum maximum
        // becomes 250 MiB, and the total maximum is raised from 375 to the 1000 MiB floor.
        long gpuMemSize = SystemInfo.graphicsMemorySize * 1024L * 1024;
        if (gpuMemSize < 500 * 1024 * 1024)
            gpuMemSize = 500 * 1024 * 1024;

        _strategy_max_frustum_mem = (gpuMemSize / 2);
        _strategy_min_frustum_mem = 75 * 1024 * 1024;
        _strategy_max_mem = (gpuMemSize * 3 / 4);
        if (_strategy_max_mem < 1000 * 1024 * 1024)
            _strategy_max_mem = 1000 * 1024 * 1024;
        _strategy_min_mem = _strategy_min_frustum_mem;
        strategy_red_zone_mem = 100 * 1024 * 1024;
        strategy_yellow_zone_mem = 200 * 1024 * 1024;

        // The frustum maximum is kept at least 320 MiB (the red and yellow zones plus 20 MiB)
        // below the total maximum. If it is lowered, the frustum minimum is kept 20 MiB below the
        // new maximum.
        if (_strategy_max_frustum_mem > _strategy_max_mem - strategy_red_zone_mem - strategy_yellow_zone_mem - 20 * 1024 * 1024)
        {
            _strategy_max_frustum_mem = _strategy_max_mem - strategy_red_zone_mem - strategy_yellow_zone_mem - 20 * 1024 * 1024;

            if (_strategy_min_frustum_mem > _strategy_max_frustum_mem)
            {
                _strategy_min_frustum_mem = _strategy_max_frustum_mem - 20 * 1024 * 1024;
            }
        }
    }

    private bool strategyCheckAppMem(bool from_main_thread = false)
    {
        if (!strategy_inited)
            return false;

        return false;
    }

    /// <summary>
    /// Copies the computed budgets into strategy and starts current use at the minimum.
    /// ComputeRedGreenMem runs only after all budgets are set, and strategy_inited is set last.
    /// </summary>
    private void srategyInit()
    {
        initStrategyMem();
        this.strategy.max_frustum_mem = _strategy_max_frustum_mem;
        this.strategy.min_frustum_mem = _strategy_min_frustum_mem;
        this.strategy.max_mem = _strategy_max_mem;
        this.strategy.min_mem = _strategy_min_mem;
        this.strategy.cur_mem = this.strategy.min_mem;
        this.strategy.cur_mem_real = this.strategy.min_mem;
        this.strategy.ComputeRedGreenMem(this);
        strategy_inited = true;
    }

    private void strategyUpdateAfterReload()
    {
    }
}
