/*
 * Fans selection, required, visibility, colour, transparency and search state from the top-level
 * database connection of one CAD file out to the nested connection of each node's part, and
 * computes world-space bounding boxes for shown, selected or single entities. The nodes array is
 * indexed by EntityID.IdInFactory, while state arrays are indexed by node id or loop index; inside
 * a regular part, objectToEntityMap turns each object index into the entity whose state bit is
 * tested. Boxes are unioned in part-local space and moved to world space once per part through
 * TransformMinMax. The restore methods turn stored selection items back into EntityIDs. The clash
 * methods share the IsSelectedStatesInHierarchy.Revision field as a marker: applayClashReset
 * writes it on every drawable part, and applayClashStep recolours only parts whose value matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed partial class SceneBuilder
{
    private partial class EntitiesFactoryCad : ralveto.Project.Props5.IEntitiesFactory
    {
        /// <summary>
        /// Answers from the top-level connection only; the nested connections of parts are not
        /// consulted.
        /// </summary>
        public bool EntityGetIsHidden(ralveto.Project.Props5.EntityID entity)
        {
            return cad.dbc.EntityGetIsHidden(entity);
        }

        public bool EntityGetIsHiddenInHierarchy(ralveto.Project.Props5.EntityID entity)
        {
            return cad.dbc.EntityGetIsHiddenInHierarchy(entity);
        }

        /// <summary>
        /// Does nothing unless this factory or one of its children is selected. The incoming
        /// isParentRequire is never read: it is overwritten for each node from the top-level
        /// required-in-hierarchy states before the nested call.
        /// </summary>
        public void EntitiesSelectedRequire(bool isParentRequire)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                // Applies the change at the top level before the loop, so the
                // required-in-hierarchy bits the loop reads come after this change.
                cad.dbc.EntitiesSelectedRequire(false);
                // Only parts with accessible props have a nested connection to update; empty slots
                // and nodes without a part are skipped.
                foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                        {
                            isParentRequire = cad.dbc.IsRequiredStatesInHierarchy.IsSet(node.id);
                            node.instanceCadPart.dbc.EntitiesSelectedRequire(isParentRequire);
                            // In batch mode only the state changes and the object visuals are left
                            // untouched.
                            if (!isBatchMode) THIS.updateObjectsRequire(node.instanceCadPart);
                        }
            }
        }

        /// <summary>
        /// Mirrors EntitiesSelectedRequire step for step, with the nested flag again taken from the
        /// top-level required-in-hierarchy states rather than from the argument.
        /// </summary>
        public void EntitiesSelectedUnrequire(bool isParentRequire)
        {
            if (IsSelected || IsAnyChildsSelected)
            {
                cad.dbc.EntitiesSelectedUnrequire(false);
                foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                        {
                            isParentRequire = cad.dbc.IsRequiredStatesInHierarchy.IsSet(node.id);
                            node.instanceCadPart.dbc.EntitiesSelectedUnrequire(isParentRequire);
                            if (!isBatchMode) THIS.updateObjectsRequire(node.instanceCadPart);
                        }
            }
        }

        /// <summary>
        /// Clears required state everywhere, with no selection guard, top level first and then
        /// every accessible nested connection.
        /// </summary>
        public void EntitiesUnrequireAll()
        {
            cad.dbc.EntitiesUnrequireAll();
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                {
                    node.instanceCadPart.dbc.EntitiesUnrequireAll();
                    if (!isBatchMode) THIS.updateObjectsRequire(node.instanceCadPart);
                } 
        }

        public bool EntityGetIsRequired(ralveto.Project.Props5.EntityID entity)
        {
            return cad.dbc.EntityGetIsRequired(entity);
        }

        public bool EntityGetIsRequiredInHierarchy(ralveto.Project.Props5.EntityID entity)
        {
            return cad.dbc.EntityGetIsRequiredInHierarchy(entity);
        }

        /// <summary>
        /// An empty slot yields null through the null-conditional operator; an IdInFactory outside
        /// the array throws IndexOutOfRangeException.
        /// </summary>
        public int? GetId(ralveto.Project.Props5.EntityID entityId)
        {
            return nodes[entityId.IdInFactory]?.id;
        }

        /// <summary>
        /// Null when the slot is empty or the node has no part, so callers must check the result
        /// before use.
        /// </summary>
        public ralveto.Project.Props5.DBConnection GetDbConnection(ralveto.Project.Props5.EntityID entityId)
        {
            return nodes[entityId.IdInFactory]?.instanceCadPart?.dbc;
        }

        /// <summary>
        /// The part-level colour runs for every node with a part and receives whether that node is
        /// selected in the top-level hierarchy; the object-level colour runs only where the part
        /// exposes props.
        /// </summary>
        public void EntitiesSelectedColor(Color32 color)
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartSelectedColor(node.instanceCadPart, color, cad.dbc.IsSelectedStatesInHierarchy.IsSet(node.id));
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsSelectedColor(node.instanceCadPart, color);
                }
        }

        /// <summary>
        /// Same pattern as EntitiesSelectedColor, with transparency in place of colour.
        /// </summary>
        public void EntitiesSelectedTransparent(Color32 color)
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartSelectedTransparent(node.instanceCadPart, color, cad.dbc.IsSelectedStatesInHierarchy.IsSet(node.id));
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsSelectedTransparent(node.instanceCadPart, color);
                }
        }

        /// <summary>
        /// Unhides everything first, then makes selected parts fully opaque and paints every other
        /// part with the isolation colour, doing the same at object level for parts with props, so
        /// only the selection stays solid.
        /// </summary>
        public void EntitiesSelectedIsolateInTransparency(Color color)
        {
            cad.dbc.EntitiesUnhideAll();
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    bool isSelected = cad.dbc.IsSelectedStatesInHierarchy.IsSet(node.id);
                    // Hiding is refreshed for every part; the colour and transparency calls below
                    // still run in batch mode.
                    if (!isBatchMode) THIS.updatePartHide(node.instanceCadPart, false);
                    if (isSelected)
                    {
                        THIS.setPartAllUntransparent(node.instanceCadPart);
                    }
                    else
                    {
                        THIS.updatePartSelectedIsolateInTransparency(node.instanceCadPart, (Color32)color, isSelected);
                    }
                    if (node.instanceCadPart.AccessibleProps)
                    {
                        node.instanceCadPart.dbc.EntitiesUnhideAll();
                        if (!isBatchMode) THIS.updateObjectsHide(node.instanceCadPart);
                        if (isSelected)
                        {
                            THIS.setObjectsAllUntransparent(node.instanceCadPart);
                        }
                        else
                        {
                            THIS.updateObjectsSelectedIsolateInTransparency(node.instanceCadPart, (Color32)color);
                        }
                    }
                }
        }

        /// <summary>
        /// Restores the colour of selected parts only at part level, where the selection flag is
        /// passed on; at object level the reset runs for every part with props.
        /// </summary>
        public void EntitiesSelectedResetColor()
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartSelectedResetColor(node.instanceCadPart, cad.dbc.IsSelectedStatesInHierarchy.IsSet(node.id));
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsSelectedResetColor(node.instanceCadPart);
                }
        }

        public void EntitiesSelectedResetTransparency()
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartSelectedResetTransparency(node.instanceCadPart, cad.dbc.IsSelectedStatesInHierarchy.IsSet(node.id));
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsSelectedResetTransparency(node.instanceCadPart);
                }
        }

        /// <summary>
        /// Resets colour at part and object level with no regard to selection.
        /// </summary>
        public void EntitiesResetColor()
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartResetColor(node.instanceCadPart);
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsResetColor(node.instanceCadPart);
                }
        }

        public void EntitiesResetTransparency()
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    THIS.updatePartResetTransparency(node.instanceCadPart);
                    if (node.instanceCadPart.AccessibleProps) THIS.updateObjectsResetTransparency(node.instanceCadPart);
                }
        }

        /// <summary>
        /// Unhides every entity and also resets transparency at both levels, so parts left
        /// see-through by the isolate view return to normal.
        /// </summary>
        public void EntitiesShowAll()
        {
            cad.dbc.EntitiesUnhideAll();
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null)
                {
                    if (!isBatchMode) THIS.updatePartHide(node.instanceCadPart, false);
                    THIS.updatePartResetTransparency(node.instanceCadPart);
                    if (node.instanceCadPart.AccessibleProps)
                    {
                        node.instanceCadPart.dbc.EntitiesUnhideAll();
                        if (!isBatchMode) THIS.updateObjectsHide(node.instanceCadPart);
                        THIS.updateObjectsResetTransparency(node.instanceCadPart);
                    }
                }
        }

        /// <summary>
        /// Only ever sets the nested flag to true for nodes set in the synced search states; it
        /// never clears a flag left from an earlier search.
        /// </summary>
        public void SearchSetIsAnyParentSelected()
        {
            ralveto.Project.Props5.ArrayStates states = cad.dbc.SearchContext.synced;
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null 
                    && node.instanceCadPart.AccessibleProps && states.IsSet(node.id)) node.instanceCadPart.dbc.SearchContext.isAnyParentSelected = true;
        }

        /// <summary>
        /// Computes the axis-aligned box around a transformed box. The centre is moved as a point;
        /// the size goes through the absolute values of the 3x3 part. Example: min (0,0,0), max
        /// (4,2,0) under a 90-degree turn about z plus a move of (10,0,0): the centre (2,1,0) goes
        /// to (9,2,0), the absolute rotation swaps x and y so the size (4,2,0) becomes about
        /// (2,4,0), giving min about (8,0,0) and max about (10,4,0).
        /// </summary>
        public static Bounds TransformMinMax(Vector3 vmin, Vector3 vmax, Matrix4x4 m)
        {
            Vector3 c = 0.5f * (vmin + vmax);
            Vector3 d = vmax - vmin;

            // MultiplyPoint3x4 applies the translation, which the size must not receive.
            c = m.MultiplyPoint3x4(c);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Matrix4x4 is a struct passed by value, so this edits a local copy and the
                    // caller's matrix is unchanged. Adding ZERO_TOLERANCE to each entry grows
                    // every size component by ZERO_TOLERANCE times the sum of the size components.
                    m[i, j] = ZERO_TOLERANCE + Mathf.Abs(m[i, j]);
                }
            }
            // MultiplyVector ignores translation, so only the absolute rotation and scale reach
            // the size.
            d = m.MultiplyVector(d);
            return new Bounds(c, d);
        }

        /// <summary>
        /// Gathers a box for each visible drawable part into a local CenterFinder. After
        /// ProcessPartitions, the result is added to the caller's finder and logged; when it
        /// returns null, the caller's finder is left unchanged and nothing is logged.
        /// </summary>
        public void GetNotHiddenAABB(CenterFinder centerFinder)
        {
            ralveto.Project.Props5.DBConnection dbc1 = cad.dbc;
            int count = 0;
            // A separate finder bounded by MAX_SCENE_RAD, so only the processed result reaches the
            // caller's finder.
            CenterFinder centerFinder1 = new CenterFinder(MAX_SCENE_RAD);
            // Starts at index 2, so the first two node slots never contribute a box.
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel node = nodes[i];
                if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
                {
                    if (node.instanceCadPart is InstanceCadPartRegular regular)
                    {
                        var factory = node.instanceCadPart.dbc;
                        // A part is skipped when all of its roots are hidden; a part with no roots
                        // is also skipped, because All is true on an empty sequence.
                        if (!node.roots.All(root => factory.EntityGetIsHidden(root)))
                        {
                            Vector3 aabbMin = new Vector3();
                            Vector3 aabbMax = new Vector3();
                            bool first = true;
                            QuantizedBvh tree = regular.cadPart.tree;
                            // Walks every object of the part and keeps one whose mapped entity is
                            // not hidden in the hierarchy and that owns a BVH leaf (tree_index >=
                            // 0). count counts each such object, not each part.
                            int count2 = factory.objectToEntityMap.Length;
                            for (int k = 0; k < count2; k++)
                            {
                                // Visibility is judged per object through objectToEntityMap, so
                                // hiding one entity drops only its own objects from the union.
                                if (!factory.IsHiddenStatesInHierarchy.IsSet(factory.objectToEntityMap[k]))
                                {
                                    ObjectMem Object = regular.cadPart.getObject(k);
                                    if (Object.tree_index >= 0)
                                    {
                                        count++;
                                        QuantizedBvh.Node node1 = tree.m_quantizedContiguousNodes[Object.tree_index];
                                        Vector3 vmin;
                                        vmin = tree.unQuantize(ref node1.aabbMin);
                                        Vector3 vmax;
                                        vmax = tree.unQuantize(ref node1.aabbMax);
                                        if (first)
                                        {
                                            first = false;
                                            aabbMin = vmin;
                                            aabbMax = vmax;
                                        }
                                        else
                                        {
                                            aabbMin = Vector3.Min(aabbMin, vmin);
                                            aabbMax = Vector3.Max(aabbMax, vmax);
                                        }
                                    }
                                }
                            }
                            // first still true means no visible object had a leaf, so the part
                            // adds no box.
                            if (!first)
                            {
                                // The union is built in part-local space and transformed once,
                                // rather than once per object. AddBox receives the transformed min
                                // and max corners.
                                Bounds tmm = TransformMinMax(aabbMin, aabbMax, regular.matrix);
                                Vector3 center2 = tmm.min;
                                Vector3 size2 = tmm.max;
                                centerFinder1.AddBox(in center2, in size2);
                            }
                        }
                    }
                    else if (node.instanceCadPart is InstanceCadPartPointCloud pointCloud && !dbc1.IsHiddenStates.IsSet(i))
                    {
                        // Point clouds use the bounds of the whole tree. Their visibility is the
                        // top-level hidden bit at index i, not the hierarchy state, and each one
                        // adds 1 to count.
                        var aabbMin = pointCloud.cadPart.tree.m_AabbMin;
                        var aabbMax = pointCloud.cadPart.tree.m_AabbMax;
                        var tmm = TransformMinMax(aabbMin, aabbMax, pointCloud.matrix);
                        count++;
                        Vector3 center2 = tmm.min;
                        Vector3 size2 = tmm.max;
                        centerFinder1.AddBox(in center2, in size2);
                    }
                }
            }
            // The partition result is the only thing passed on to the caller's finder.
            vim.BoundingBoxXYZ bounds = centerFinder1.ProcessPartitions();
            if (bounds != null)
            {
                centerFinder.AddBox(bounds);
                LogAABB(count, bounds.minPt.toUnity2(), bounds.maxPt.toUnity2(), true, cad?.Name);
            }
        }

        /// <summary>
        /// Writes the count and both corners in padded columns with the factory name. A zero count
        /// logs a placeholder line only when showEmpty is set, so callers that pass false stay
        /// silent on empty results.
        /// </summary>
        internal static void LogAABB(int processed_count, in Vector3 aabbMin, in Vector3 aabbMax, bool showEmpty, string name)
        {
            if (processed_count > 0)
            {
                amazon.lib.Log.Write($"c:{processed_count,-6} {aabbMin,-24}, {aabbMax,-24} ('{name}')");
            }
            else
            {
                if (showEmpty)
                    amazon.lib.Log.Write($"{"no items to process",-59} ('{name}')");
            }
        }

        /// <summary>
        /// Extends the caller's running box with selected geometry, and returns the number of
        /// selected parts plus the number of selected objects inside partly selected parts. Because
        /// first, aabbMin and aabbMax are ref, several factories can be chained into one box; the
        /// caller must set first to true before the first call.
        /// </summary>
        public int GetIsSelectedAABB(ref bool first, ref Vector3 aabbMin, ref Vector3 aabbMax)
        {
            ralveto.Project.Props5.DBConnection dbc1 = cad.dbc;
            int result = 0;
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel node = nodes[i];
                if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
                {
                    InstanceCadPartRegular regular = node.instanceCadPart as InstanceCadPartRegular;
                    // A part selected in the top-level hierarchy contributes its whole BVH box and
                    // counts once, without looking at its objects.
                    if (dbc1.IsSelectedStatesInHierarchy.IsSet(i))
                    {
                        result++;
                        Vector3 v1 = new Vector3(), v2 = new Vector3();
                        if (regular != null)
                        {
                            v1 = regular.cadPart.tree.m_bvhAabbMin;
                            v2 = regular.cadPart.tree.m_bvhAabbMax;
                        }
                        else if (node.instanceCadPart is InstanceCadPartPointCloud pcloud)
                        {
                            v1 = pcloud.cadPart.tree.m_AabbMin;
                            v2 = pcloud.cadPart.tree.m_AabbMax;
                        }
                        // For a part that is neither regular nor a point cloud, v1 and v2 stay at
                        // the origin, and that degenerate box is what gets transformed.
                        var tmm = TransformMinMax(v1, v2, node.instanceCadPart.matrix);
                        Vector3 vmin = tmm.min;
                        Vector3 vmax = tmm.max;
                        if (first)
                        {
                            first = false;
                            aabbMin = vmin;
                            aabbMax = vmax;
                        }
                        else
                        {
                            aabbMin = Vector3.Min(aabbMin, vmin);
                            aabbMax = Vector3.Max(aabbMax, vmax);
                        }
                    }
                    else if (regular != null)
                    {
                        var factory = node.instanceCadPart.dbc;
                        // An unselected regular part is examined only if one of its roots is
                        // selected or has a selected child; this skips the per-object scan for
                        // parts with nothing selected.
                        if (node.roots.Any(root => factory.EntityGetIsSelected(root) || factory.EntityIsAnyChildsSelected(root)))
                        {
                            Vector3 aabbMin2 = new Vector3();
                            Vector3 aabbMax2 = new Vector3();
                            bool first2 = true;
                            QuantizedBvh tree = regular.cadPart.tree;
                            int count = factory.objectToEntityMap.Length;
                            ralveto.Project.Props5.ArrayStates states = factory.IsSelectedStatesInHierarchy;
                            // Unions the leaf boxes of objects whose entity is selected in the
                            // nested hierarchy, counting each one into result.
                            for (int k = 0; k < count; k++)
                            {
                                if (states.IsSet(factory.objectToEntityMap[k]))
                                {
                                    ObjectMem Object = regular.cadPart.getObject(k);
                                    if (Object.tree_index >= 0)
                                    {
                                        result++;
                                        QuantizedBvh.Node node1 = tree.m_quantizedContiguousNodes[Object.tree_index];
                                        Vector3 v;
                                        v = tree.unQuantize(ref node1.aabbMin);
                                        Vector3 v3;
                                        v3 = tree.unQuantize(ref node1.aabbMax);
                                        if (first2)
                                        {
                                            first2 = false;
                                            aabbMin2 = v;
                                            aabbMax2 = v3;
                                        }
                                        else
                                        {
                                            aabbMin2 = Vector3.Min(aabbMin2, v);
                                            aabbMax2 = Vector3.Max(aabbMax2, v3);
                                        }
                                    }
                                }
                            }
                            // The local union is transformed once and merged into the shared
                            // running box only if at least one selected object had a leaf.
                            if (!first2)
                            {
                                var tmm = TransformMinMax(aabbMin2, aabbMax2, regular.matrix);
                                Vector3 vmin = tmm.min;
                                Vector3 vmax = tmm.max;
                                if (first)
                                {
                                    first = false;
                                    aabbMin = vmin;
                                    aabbMax = vmax;
                                }
                                else
                                {
                                    aabbMin = Vector3.Min(aabbMin, vmin);
                                    aabbMax = Vector3.Max(aabbMax, vmax);
                                }
                            }
                        }
                    }
                }
            }

            // Logs only when something was found, since showEmpty is false.
            LogAABB(result, aabbMin, aabbMax, false, cad?.Name);

            return result;
        }

        /// <summary>
        /// Returns the world box of one entity and of everything MakeBelow adds to it, unioning the
        /// whole-part boxes of every drawable node whose index is set. Returns false, with both
        /// outputs zero, when no drawable node is marked.
        /// </summary>
        public bool GetAABB(ralveto.Project.Props5.EntityID entityId, out Vector3 AabbMin, out Vector3 AabbMax)
        {
            ralveto.Project.Props5.DBConnection dbc1 = cad.dbc;
            // Borrows a scratch state array from the pool, so the live selection arrays are never
            // written.
            ralveto.Project.Props5.ArrayStates temp_states = dbc1.poolArrayStates.Get();
            temp_states.Set(entityId.IdInFactory, true);
            // Widens the single marked entity by MakeBelow before scanning; the loop then reads
            // whatever bits that call left set.
            dbc1.MakeBelow(temp_states, false);
            Vector3 aabbMin = new Vector3();
            Vector3 aabbMax = new Vector3();
            bool first = true;
            int count = nodes.Length;
            // Unlike the other bounds methods, this loop starts at index 0.
            for (int i = 0; i < count; i++)
            {
                if (temp_states.IsSet(i))
                {
                    NodeModel node = nodes[i];
                    if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
                    {
                        Vector3 v1 = new Vector3(), v2 = new Vector3();
                        InstanceCadPartRegular regular = node.instanceCadPart as InstanceCadPartRegular;
                        if (regular != null)
                        {
                            v1 = regular.cadPart.tree.m_bvhAabbMin;
                            v2 = regular.cadPart.tree.m_bvhAabbMax;
                        }
                        else if (node.instanceCadPart is InstanceCadPartPointCloud partPointCloud)
                        {
                            v1 = partPointCloud.cadPart.tree.m_AabbMin;
                            v2 = partPointCloud.cadPart.tree.m_AabbMax;
                        }
                        var tmm = TransformMinMax(v1, v2, node.instanceCadPart.matrix);

                        Vector3 vmin = tmm.min;
                        Vector3 vmax = tmm.max;
                        if (first)
                        {
                            first = false;
                            aabbMin = vmin;
                            aabbMax = vmax;
                        }
                        else
                        {
                            aabbMin = Vector3.Min(aabbMin, vmin);
                            aabbMax = Vector3.Max(aabbMax, vmax);
                        }
                    }
                }
            }
            // The borrowed array goes back to the pool before the outputs are written; every Get
            // must be paired with this Put.
            dbc1.poolArrayStates.Put(temp_states);

            AabbMin = aabbMin;
            AabbMax = aabbMax;
            // first is still true only when no marked node was drawable.
            return !first;
        }

        /// <summary>
        /// Similar to GetIsSelectedAABB, but it reads the plain selection states after MakeBelow
        /// instead of the in-hierarchy states, and returns no count. MakeBelow runs on the live
        /// IsSelectedStates arrays, top-level and nested, so the widened bits stay in those arrays
        /// after the call.
        /// </summary>
        public void GetAABBList(ref bool first, ref Vector3 aabbMin, ref Vector3 aabbMax)
        {
            ralveto.Project.Props5.DBConnection dbc1 = cad.dbc;
            dbc1.MakeBelow(dbc1.IsSelectedStates, false);
            for (int i = 2; i < nodes.Length; i++)
            {
                NodeModel node = nodes[i];
                if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
                {
                    InstanceCadPartRegular regular = node.instanceCadPart as InstanceCadPartRegular;
                    // A node whose own top-level bit is set contributes its whole-part box.
                    if (dbc1.IsSelectedStates.IsSet(i))
                    {
                        Vector3 v1 = new Vector3(), v2 = new Vector3();
                        if (regular != null)
                        {
                            v1 = regular.cadPart.tree.m_bvhAabbMin;
                            v2 = regular.cadPart.tree.m_bvhAabbMax;
                        }
                        else if (node.instanceCadPart is InstanceCadPartPointCloud pCloud)
                        {
                            v1 = pCloud.cadPart.tree.m_AabbMin;
                            v2 = pCloud.cadPart.tree.m_AabbMax;
                        }
                        var tmm = TransformMinMax(v1, v2, node.instanceCadPart.matrix);
                        Vector3 vmin = tmm.min;
                        Vector3 vmax = tmm.max;
                        if (first)
                        {
                            first = false;
                            aabbMin = vmin;
                            aabbMax = vmax;
                        }
                        else
                        {
                            aabbMin = Vector3.Min(aabbMin, vmin);
                            aabbMax = Vector3.Max(aabbMax, vmax);
                        }
                    }
                    else if (regular != null && node.instanceCadPart.dbc is var factory && factory.IsSelectedStates.IsAnySet(1, factory.IsSelectedStates.Count))
                    {
                        // Reached only for regular parts whose nested selection has any bit set
                        // from index 1 up; the nested selection is widened before its objects are
                        // scanned.
                        factory.MakeBelow(factory.IsSelectedStates, false);
                        Vector3 aabbMin2 = new Vector3();
                        Vector3 aabbMax2 = new Vector3();
                        bool first2 = true;
                        QuantizedBvh tree = regular.cadPart.tree;
                        // The leaf boxes of selected objects are unioned locally and merged into
                        // the shared box below only if at least one had a leaf.
                        int count = factory.objectToEntityMap.Length;
                        ralveto.Project.Props5.ArrayStates states = factory.IsSelectedStates;
                        for (int k = 0; k < count; k++)
                        {
                            if (states.IsSet(factory.objectToEntityMap[k]))
                            {
                                ObjectMem mem = regular.cadPart.getObject(k);
                                if (mem.tree_index >= 0)
                                {
                                    QuantizedBvh.Node node1 = tree.m_quantizedContiguousNodes[mem.tree_index];
                                    Vector3 v;
                                    v = tree.unQuantize(ref node1.aabbMin);
                                    Vector3 v3;
                                    v3 = tree.unQuantize(ref node1.aabbMax);
                                    if (first2)
                                    {
                                        first2 = false;
                                        aabbMin2 = v;
                                        aabbMax2 = v3;
                                    }
                                    else
                                    {
                                        aabbMin2 = Vector3.Min(aabbMin2, v);
                                        aabbMax2 = Vector3.Max(aabbMax2, v3);
                                    }
                                }
                            }
                        }
                        if (!first2)
                        {
                            var tmm = TransformMinMax(aabbMin2, aabbMax2, regular.matrix);
                            Vector3 vmin = tmm.min;
                            Vector3 vmax = tmm.max;
                            if (first)
                            {
                                first = false;
                                aabbMin = vmin;
                                aabbMax = vmax;
                            }
                            else
                            {
                                aabbMin = Vector3.Min(aabbMin, vmin);
                                aabbMax = Vector3.Max(aabbMax, vmax);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a stored selection item for a whole node: its uniqueId, the CAD hash, and the low
        /// 32 bits of its GetEvvirelId value as an int. Example: 0x1_0000_0005 gives 5, and
        /// 0xFFFF_FFFF gives -1. Returns false when those low bits are zero.
        /// </summary>
        public bool getSelectionStorageItemLIIL(ralveto.Project.Props5.EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item)
        {
            item = new vim.SearchProto.SelectionStorageItemLIIL();
            NodeModel node = nodes[entityId.IdInFactory];
            item.sceneBindUniqueId = node.uniqueId;
            item.cad_id = cad_hash_uuid;
            // The mask keeps only the low 32 bits, and the cast keeps their bit pattern.
            item.instance_cad_part_id = (int)(node.GetEvvirelId(this) & 0xffffffff);
            // A zero id is the failure signal; the other fields are still filled in.
            return item.instance_cad_part_id != 0;
        }

        /// <summary>
        /// Same as the single-entity overload, plus the nested entity's id from the part's
        /// connection; success depends on that entity id, not on the part id.
        /// </summary>
        public bool getSelectionStorageItemLIIL(ralveto.Project.Props5.EntityID parentEntityId, ralveto.Project.Props5.EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item)
        {
            item = new vim.SearchProto.SelectionStorageItemLIIL();
            NodeModel node = nodes[parentEntityId.IdInFactory];
            item.sceneBindUniqueId = node.uniqueId;
            item.cad_id = cad_hash_uuid;
            item.instance_cad_part_id = (int)(node.GetEvvirelId(this) & 0xffffffff);
            // Reads the part's connection directly, so parentEntityId must name a node whose part
            // has one.
            item.entity_id = node.instanceCadPart.dbc.GetEvvirelIdByEntityId(entityId);
            return item.entity_id != 0;
        }

        /// <summary>
        /// Appends the nested entities that match the stored entity id to items; nodes without an
        /// accessible part add nothing.
        /// </summary>
        private void restore(NodeModel node, vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<ralveto.Project.Props5.EntityID> items)
        {
            if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                    node.instanceCadPart.dbc.GetEntityIDsByEvvirelId(itemLIIL.entity_id, items);
        }

        /// <summary>
        /// Same guard, with the lookup done by authoring-tool id instead.
        /// </summary>
        private void restore(NodeModel node, string autoringToolID, List<ralveto.Project.Props5.EntityID> items)
        {
            if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                node.instanceCadPart.dbc.GetEntityIDsByAuthoringToolID(autoringToolID, items);
        }

        /// <summary>
        /// Resolves an item against one known node slot. Returns false only when the stored
        /// uniqueId is zero or node_id is not below the array length. An entity_id of zero restores
        /// the node itself as an EntityID of this factory; otherwise the nested lookup runs, and
        /// true is returned even if it finds nothing.
        /// </summary>
        public bool restoreByUniqueId(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, int node_id, List<ralveto.Project.Props5.EntityID> items)
        {
            if (itemLIIL.sceneBindUniqueId != 0 && node_id < nodes.Length)
            {
                NodeModel node = nodes[node_id];
                // A zero entity_id marks an item that stands for the whole node, not for an entity
                // inside its part.
                if(itemLIIL.entity_id == 0)
                {
                    items.Add(new ralveto.Project.Props5.EntityID(cad.dbc.EntitiesFactoryId, node.id));
                    return true;
                }

                restore(node, itemLIIL, items);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves an item without a known slot by scanning nodes from index 1. With entity_id
        /// zero, every node whose low-32 id matches is added, so several may come back, and a zero
        /// part id adds nothing.
        /// </summary>
        public void restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<ralveto.Project.Props5.EntityID> items)
        {
            int count = nodes.Length;
            if (itemLIIL.entity_id == 0)
            {
                if(itemLIIL.instance_cad_part_id != 0)
                {
                    for (int i = 1; i < count; i++)
                    {
                        NodeModel node = nodes[i];
                        if (node != null && (int)(node.GetEvvirelId(this) & 0xffffffff) == itemLIIL.instance_cad_part_id)
                        {
                            items.Add(new ralveto.Project.Props5.EntityID(cad.dbc.EntitiesFactoryId,node.id));
                        }
                    }
                }
            }
            else
            {
                NodeModel nd = null;
                // With a stored part id, the search is narrowed to the first accessible node whose
                // low-32 id matches.
                if(itemLIIL.instance_cad_part_id != 0)
                {
                    for (int i = 1; i < count; i++)
                    {
                        NodeModel node = nodes[i];
                        if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps && (int)(node.GetEvvirelId(this) & 0xffffffff) == itemLIIL.instance_cad_part_id)
                        {
                            nd = node;
                            break;
                        }
                    }
                }
                // Only the matched node is searched; the scan over all nodes is skipped.
                if (nd != null)
                {
                    restore(nd, itemLIIL, items);
                    return;
                }
                // With no part id, or no match, every node's part is searched for the entity id,
                // so matches from several parts may be appended.
                for (int i = 1; i < count; i++)
                {
                    restore(nodes[i], itemLIIL, items);
                }
            }
        }

        /// <summary>
        /// Collects matches for an authoring-tool id from every node from index 1 onward, appending
        /// to the caller's list.
        /// </summary>
        public void restore(string autoringToolID, List<ralveto.Project.Props5.EntityID> items)
        {
            int count = nodes.Length;
            for (int i = 1; i < count; i++)
            {
                restore(nodes[i], autoringToolID, items);
            }
        }

        /// <summary>
        /// Applies clash colouring only to drawable regular parts whose nested in-hierarchy
        /// selection carries the given revision. applayClashReset writes this same field, so a part
        /// reset with another revision is skipped here.
        /// </summary>
        public void applayClashStep(bool IsOpaque, Color32 color, int revizion)
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart is InstanceCadPartRegular && node.instanceCadPart.AccessibleDraw)
                {
                    ralveto.Project.Props5.DBConnection factory = node.instanceCadPart.dbc;
                    if (factory.IsSelectedStatesInHierarchy.Revision == revizion)
                    {
                        // Rebuilds the in-hierarchy states before the objects are recoloured from
                        // them.
                        factory.MakeInHierarchy(factory.IsSelectedStatesInHierarchy);
                        THIS.updateObjectsSetClashes(node.instanceCadPart, IsOpaque, color);
                    }
                }
        }

        /// <summary>
        /// Point-cloud variant: paints the fragments near the clash centre and near each contact
        /// point of the item's part. Nothing happens unless that part is a drawable point cloud.
        /// </summary>
        public void applayClashStep(bool IsOpaque, Color32 color, SceneBuilder.ClashV70Item clashItem)
        {
            if (nodes[clashItem.Entity.IdInFactory].instanceCadPart is InstanceCadPartPointCloud partPoint && partPoint.AccessibleDraw)
            {
                // A negative HighlightLevel means none has been worked out yet, so it is computed
                // once before painting.
                if(partPoint.HighlightLevel < 0)
                    partPoint.GetHighlightLevel();
                int visible_color = 0;
                byte mask = 0;
                if (IsOpaque) mask = VisibleColor.C8_SolidFlagBit;
                // Packs red (with its low bit cleared to make room for the solid flag), green and
                // blue into the top three bytes and the clash bit into the low byte. Example with
                // IsOpaque false and colour (255,128,16): 0xFE000000 | 0x00800000 | 0x1000 |
                // Clash. Shifting 0xFE into the top byte makes a negative int, which shifts allow.
                visible_color = (((color.r & 0xFE) | mask) << 24) | (color.g << 16) | (color.b << 8) | (int)VisibleColor.Bit.Clash;
                setColorPCloud(partPoint, clashItem.Center, visible_color);
                // The null-conditional compare is false when Contacts is null, so a missing list
                // is skipped like an empty one.
                if (clashItem.Contacts?.Count > 0)
                {
                    foreach (var contact in clashItem.Contacts)
                    {
                        setColorPCloud(partPoint, contact, visible_color);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a world point into the cloud's local space, then counts the tree nodes that
        /// contain it in the order FindNodesWithPoint yields them. The first HighlightLevel of them
        /// are skipped and the fragments of every later one are painted. Example: with
        /// HighlightLevel 2 and four nodes yielded, only the third and fourth are painted.
        /// </summary>
        void setColorPCloud(InstanceCadPartPointCloud instPCloud, Vector3 Contact, int visible_color)
        {
            // matrix_inverse is used because the tree is searched in part-local coordinates.
            var pt = instPCloud.matrix_inverse.MultiplyPoint3x4(Contact);

            int HighlightLevel = 0;
            foreach (int id in instPCloud.cadPart.tree.FindNodesWithPoint(pt))
            {
                // The counter goes up for every yielded node, painted or not, so it tracks
                // position in the sequence rather than painted nodes.
                if (HighlightLevel >= instPCloud.HighlightLevel)
                {
                    PointCloudTree.Node node = instPCloud.cadPart.tree.nodes[id];
                    for (UInt32 j = 0; j < node.FragmentCount; ++j)
                    {
                        instPCloud.visible_colors[j + node.FragmentIndex] = visible_color;
                    }
                }
                ++HighlightLevel;
            }
        }

        /// <summary>
        /// Stamps the given revision on every drawable part that has a connection and clears clash
        /// visuals on all drawable parts, point clouds included, so a later applayClashStep with
        /// the same revision can pick them up again.
        /// </summary>
        public void applayClashReset(int revision)
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleDraw)
                {
                    // A part without a connection still has its clash visuals reset.
                    if (node.instanceCadPart.dbc != null)
                        node.instanceCadPart.dbc.IsSelectedStatesInHierarchy.Revision = revision;
                    THIS.updateObjectsResetClashes(node.instanceCadPart);
                }
        }

        /// <summary>
        /// Fills map from drawable regular parts whose plain selection states carry the given
        /// revision; note this checks IsSelectedStates, whereas applayClashStep checks
        /// IsSelectedStatesInHierarchy.
        /// </summary>
        public void getColors(Dictionary<ralveto.Project.Props5.EntityID, Color32> map, int revizion)
        {
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart is InstanceCadPartRegular && node.instanceCadPart.AccessibleDraw)
                {
                    ralveto.Project.Props5.DBConnection factory = node.instanceCadPart.dbc;
                    // Rebuilds the in-hierarchy selection states before the colours are read from
                    // them.
                    if (factory.IsSelectedStates.Revision == revizion)
                    {
                        factory.MakeSelectedStatesInHierarchy();
                        THIS.getColors(node.instanceCadPart, map);
                    }
                }
        }

        /// <summary>
        /// Interrupts the top-level SQLite connection first, then each nested connection of a part
        /// that exposes props.
        /// </summary>
        public void SQLiteConnectionInterrupt()
        {
            cad.dbc.SQLiteConnectionInterrupt();
            foreach (NodeModel node in nodes) if (node != null && node.instanceCadPart != null && node.instanceCadPart.AccessibleProps)
                    node.instanceCadPart.dbc.SQLiteConnectionInterrupt();
        }
    }
}
