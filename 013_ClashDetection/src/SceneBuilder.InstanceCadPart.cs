/*
 * Finds clashing object pairs between two CAD instances by walking their bounding-volume trees
 * together, and adds a small accessor for point-cloud fragments. For two regular instances,
 * findPairs descends both quantized trees at once, prunes with a tolerance-shrunk box test, and
 * hands each overlapping leaf pair to tryAddPair. tryAddPair filters the pair through the
 * processedObj, processedGeometry and processedFirstObject sets, the ignore rules and the narrow
 * phase before passing it to accum. For a point-cloud instance against a regular one, findPairs
 * descends B's tree and, at each leaf, tests the cloud node or walks its subtree, keeping contacts
 * up to MaxCollectCloudContacts. The processed sets persist for the whole run, so a pair rejected
 * or accepted once is not tested again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using amazon.lib;
using vim;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Project.Props5;
using Props5 = ralveto.Project.Props5;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

#nullable enable
public sealed partial class SceneBuilder
{
    private partial class InstanceCadPartRegular : InstanceCadPart
    {
        public sealed partial class ClashesDataReg : ClashesData
        {
            /// <summary>
            /// Pair finder for two regular instances: findPairs does the recursive descent, the
            /// delegate chosen in the constructor does the box test, and tryAddPair decides whether
            /// a leaf pair is accepted.
            /// </summary>
            private class FindPairsProcessReg : FindPairsProcess
            {
                /// <summary>
                /// No prunes the node pair and Yes keeps descending. Inside means one box lies
                /// within the other after shrinking by tolerance; it is only produced when
                /// RequireNumObjects &gt; 0, and it lets tryAddPair skip the narrow phase.
                /// </summary>
                private enum OverlapResult
                {
                    No,
                    Yes,
                    Inside,
                }

                /// <summary>
                /// swapAB is passed as true when the node pair matched the reverse search-set
                /// pairing; only overlapAabbDirectAbove reads it.
                /// </summary>
                private delegate OverlapResult OverlapAabb(int idxA, int idxB, bool swapAB);
                
                /// <summary>
                /// Returns 1 when the leaf pair reaches accum and accum accepts it, otherwise 0.
                /// The checks run in a fixed order: object-pair dedupe, self-test exclusions,
                /// first-object dedupe, geometry dedupe, search-set ignore rules, narrow phase,
                /// property ignore rules, then accum. AB false means the pair matched with B in the
                /// first search set, so the pair and the entity ids are swapped before any rule is
                /// applied.
                /// </summary>
                private int tryAddPair(int idxA, int idxB, bool AB, bool isInside)
                {
                    // Returns the rule's value for one side, or null if none is found. Unless
                    // IsCollideAsFirstObject is set, the geometry entity is tried first, then its
                    // first object. Rules with userAttrib read through dbc.GetValue; other rules
                    // read the precomputed bothAttribIgnore column at rule.indx.
                    Props5.Value getValue(ClashesBothPropertyIgnoreRule rule, InstanceCadPartRegular Inst, int geometry, int firstObject)
                    {
                        Props5.Value v = null;
                        if (rule.userAttrib != null)
                        {
                            if (!rules.IsCollideAsFirstObject)
                                v = Inst.dbc.GetValue(new Props5.EntityID(Inst.dbc.EntitiesFactoryId, geometry), rule.userAttrib);
                            if (v == null)
                                v = Inst.dbc.GetValue(new Props5.EntityID(Inst.dbc.EntitiesFactoryId, firstObject), rule.userAttrib);
                        }
                        else
                        {
                            if (!rules.IsCollideAsFirstObject)
                                v = Inst.clashesData.bothAttribIgnore[rule.indx]?.GetValue(geometry);
                            if (v == null)
                                v = Inst.clashesData.bothAttribIgnore[rule.indx]?.GetValue(firstObject);
                        }

                        return v;
                    }

                    // Leaf ids are packed with geometry above bit 16 and object in the low 16
                    // bits. For example, geometry 3 and object 5 give (3 << 16) | 5 = 196613.
                    treeA.getNodeInfo(idxA, out var geometry, out var objectA, out _);
                    var objIdA = (geometry << 16) | objectA;
                    int geometryB, objectB, statusFlagsB;
                    treeB.getNodeInfo(idxB, out geometryB, out objectB, out statusFlagsB);
                    var objIdB = (geometryB << 16) | objectB;
                    var pairObj = new ClashesSortedPair(instA.index, objIdA, instB.index, objIdB);
                    // A leaf pair that was already seen in this run ends here before any other
                    // work.
                    if (processedObj.Contains(pairObj)) return 0;

                    int eIdA = instA.dbc.objectToEntityMap[objIdA];
                    int eIdB = instB.dbc.objectToEntityMap[objIdB];
                    // The first-object entity for each side comes from
                    // firstObjectStates.PreviousSetBit on the object's entity id. It is used for
                    // the IsCollideInFirstObject and IsCollideAsFirstObject rules.
                    int eIdFirstObjectA = instA.dbc.firstObjectStates.PreviousSetBit(eIdA);
                    int eIdFirstObjectB = instB.dbc.firstObjectStates.PreviousSetBit(eIdB);
                    // When isThis is set, these pairs are never reported: a leaf paired with
                    // itself, two leaves of the same entity, and, unless IsCollideInFirstObject is
                    // set, two entities under the same first object.
                    if (isThis)
                    {
                        if (objIdA == objIdB)
                            return 0;
                        if (eIdA == eIdB)
                            return 0;
                        if (!rules.IsCollideInFirstObject && eIdFirstObjectA == eIdFirstObjectB)
                            return 0;
                    }

                    // The pair is only recorded after the self checks pass; self-rejected pairs
                    // are cheap to reject again.
                    processedObj.Add(pairObj);

                    var pairFirstObject = new ClashesSortedPair(instA.dbc.EntitiesFactoryId, eIdFirstObjectA, instB.dbc.EntitiesFactoryId, eIdFirstObjectB);
                    // With IsCollideAsFirstObject, at most one clash is reported per pair of first
                    // objects. processedFirstObject is filled only after a successful narrow
                    // phase.
                    if (rules.IsCollideAsFirstObject && processedFirstObject.Contains(pairFirstObject))
                        return 0;

                    var pairGeometry = new ClashesSortedPair(instA.dbc.EntitiesFactoryId, eIdA, instB.dbc.EntitiesFactoryId, eIdB);
                    // Leaf pairs that map to an entity pair already accepted or ignored are
                    // skipped, so each entity pair costs at most one successful narrow phase.
                    if (processedGeometry.Contains(pairGeometry)) return 0;

                    var inst1 = instA;
                    var inst2 = instB;
                    var pair = new ClashesPair(new ObjID(instA.index, objIdA), new ObjID(instB.index, objIdB));
                    // After the swap, inst1, eIdA and eIdFirstObjectA belong to the first search
                    // set, so rule fields indxA and indxB index the correct side.
                    if (!AB)
                    {
                        pair.Swap();
                        inst1 = instB; inst2 = instA;
                        (eIdA, eIdB) = (eIdB, eIdA);
                        (eIdFirstObjectA, eIdFirstObjectB) = (eIdFirstObjectB, eIdFirstObjectA);
                    }

                    // If entity A is in a rule's A set and entity B is in its B set, the geometry
                    // pair is recorded as processed. Later leaves of the same two entities are
                    // then dropped at the processedGeometry check without a narrow phase.
                    if (rules.BothSearchSetIgnoreRules != null)
                    {
                        foreach (var ignoreRule in rules.BothSearchSetIgnoreRules)
                        {
                            if (inst1.clashesData.bothIgnore[ignoreRule.indxA].IsSet(eIdA) && inst2.clashesData.bothIgnore[ignoreRule.indxB].IsSet(eIdB))
                            {
                                processedGeometry.Add(pairGeometry);
                                return 0;
                            }
                        }
                    }

                    // An Inside overlap is accepted without the narrow phase. Otherwise
                    // narrowPhaseExec must succeed, and it may update the pair through the ref
                    // parameter.
                    if (!isInside && !narrowPhaseExec(ref pair))
                        return 0;

                    // These sets are filled only after the pair passes the narrow phase. A failed
                    // narrow phase leaves the entity pair open, so other leaf pairs of the same
                    // entities can still clash.
                    processedFirstObject.Add(pairFirstObject);
                    processedGeometry.Add(pairGeometry);

                    // The pair is dropped when both sides have a non-null value for a rule and the
                    // values are equal; a null on either side keeps it. The geometry pair is
                    // already marked at this point, so other leaves of the same entities are not
                    // retested.
                    if (rules.BothPropertyIgnoreRules != null)
                    {
                        foreach (var ignoreRule in rules.BothPropertyIgnoreRules)
                        {
                            var valA = getValue(ignoreRule, inst1, eIdA, eIdFirstObjectA);
                            var valB = getValue(ignoreRule, inst2, eIdB, eIdFirstObjectB);

                            if (valA != null && valB != null && Props5.Value.IsEquals(valA, valB))
                                return 0;
                        }
                    }

                    // accum may refuse the pair, for example when its own limits are reached; the
                    // pair is then not counted.
                    if (!accum(pair))
                        return 0;

                    return 1;
                }

                /// <summary>
                /// True only when A, shrunk by tolerance on every side, lies strictly inside B. For
                /// example, with tolerance.x 0.1, A x [1,2] and B x [0.95,2.05]: 1.1 &gt; 0.95 and
                /// 1.9 &lt; 2.05, so the x axis passes.
                /// </summary>
                private bool BoxAInsideB(in Vector3 minA, in Vector3 maxA, in Vector3 minB, in Vector3 maxB)
                {
                    return (minA.x + tolerance.x > minB.x && maxA.x - tolerance.x < maxB.x) &&
                           (minA.y + tolerance.y > minB.y && maxA.y - tolerance.y < maxB.y) &&
                           (minA.z + tolerance.z > minB.z && maxA.z - tolerance.z < maxB.z);
                }

                /// <summary>
                /// In a self test, a node paired with itself always returns Yes so the descent
                /// reaches its own child pairs. Otherwise the two boxes are compared with each side
                /// pulled in by tolerance.
                /// </summary>
                private OverlapResult overlapAabb(int idxA, int idxB, bool a)
                {
                    if (isThis && idxA == idxB)
                        return OverlapResult.Yes; 

                    // The quantized node bounds are expanded back to floats with each tree's own
                    // unQuantize.
                    var nodeA = treeA.m_quantizedContiguousNodes[idxA];
                    var nodeB = treeB.m_quantizedContiguousNodes[idxB];

                    var minA = treeA.unQuantize(ref nodeA.aabbMin);
                    var maxA = treeA.unQuantize(ref nodeA.aabbMax);
                    var minB = treeB.unQuantize(ref nodeB.aabbMin);
                    var maxB = treeB.unQuantize(ref nodeB.aabbMax);

                    // For two different instances, B's box is rebuilt from its center and
                    // half-extents. The center goes through mB2A and the extents through mB2A_ABS,
                    // so the test below uses B's box as mapped by those matrices.
                    if (!isThis)
                    {
                        var centerB = (minB + maxB) * 0.5f;
                        var extentsB = maxB - centerB;
                        centerB = mB2A.MultiplyPoint3x4(centerB);
                        extentsB = mB2A_ABS.MultiplyVector(extentsB);
                        minB = centerB - extentsB;
                        maxB = centerB + extentsB;
                    }

                    // The boxes must overlap by more than tolerance on every axis. For example,
                    // with A x [0,1], B x [0.95,2] and tolerance 0.1: 1 - 0.1 = 0.9 < 0.95, so the
                    // result is No.
                    if (minA.x + tolerance.x > maxB.x) return OverlapResult.No;
                    if (maxA.x - tolerance.x < minB.x) return OverlapResult.No;
                    if (minA.y + tolerance.y > maxB.y) return OverlapResult.No;
                    if (maxA.y - tolerance.y < minB.y) return OverlapResult.No;
                    if (minA.z + tolerance.z > maxB.z) return OverlapResult.No;
                    if (maxA.z - tolerance.z < minB.z) return OverlapResult.No;


                    // The containment test runs only when RequireNumObjects > 0, and it checks
                    // both directions of containment.
                    if (rules.RequireNumObjects > 0)
                    {
                        if (BoxAInsideB(in minA, in maxA, in minB, in maxB) || BoxAInsideB(in minB, in maxB, in minA, in maxA))
                        {
                            return OverlapResult.Inside;
                        }
                    }

                    return OverlapResult.Yes;
                }

                /// <summary>
                /// Variant used for TestType 5 and 6. Both box centers go through their instance's
                /// transform_collision, and the extents go through mA_ABS and mB_ABS. The x and z
                /// axes keep the usual tolerance test, but on y one bound of A is compared without
                /// tolerance. It never returns Inside.
                /// </summary>
                private OverlapResult overlapAabbDirectAbove(int idxA, int idxB, bool swapAB)
                {
                    if (isThis && idxA == idxB)
                        return OverlapResult.Yes; 
                    
                    var nodeA = treeA.m_quantizedContiguousNodes[idxA];
                    var nodeB = treeB.m_quantizedContiguousNodes[idxB];

                    var minA = treeA.unQuantize(ref nodeA.aabbMin);
                    var maxA = treeA.unQuantize(ref nodeA.aabbMax);

                    var minB = treeB.unQuantize(ref nodeB.aabbMin);
                    var maxB = treeB.unQuantize(ref nodeB.aabbMax);

                    var centerA = (minA + maxA) * 0.5f;
                    var extentsA = maxA - centerA;
                    var centerB = (minB + maxB) * 0.5f;
                    var extentsB = maxB - centerB;

                    var centerA_w = instA.transform_collision.TransformPoint(aux.TypeHelper.ToVimVector3d(centerA));
                    var centerB_w = instB.transform_collision.TransformPoint(aux.TypeHelper.ToVimVector3d(centerB));

                    extentsA = mA_ABS.MultiplyVector(extentsA);
                    extentsB = mB_ABS.MultiplyVector(extentsB);

                    var boundsA_min = centerA_w - aux.TypeHelper.ToVimVector3d(extentsA);
                    var boundsA_max = centerA_w + aux.TypeHelper.ToVimVector3d(extentsA);
                    var boundsB_min = centerB_w - aux.TypeHelper.ToVimVector3d(extentsB);
                    var boundsB_max = centerB_w + aux.TypeHelper.ToVimVector3d(extentsB);

                    // For the reverse search-set pairing the two boxes trade roles, so the
                    // one-sided y test always applies to the same search set.
                    if (swapAB)
                    {
                        (boundsA_min, boundsB_min) = (boundsB_min, boundsA_min);
                        (boundsA_max, boundsB_max) = (boundsB_max, boundsA_max);
                    }

                    if (boundsA_min.x + tolerance.x > boundsB_max.x) return OverlapResult.No;
                    if (boundsA_max.x - tolerance.x < boundsB_min.x) return OverlapResult.No;
                    if (boundsA_min.z + tolerance.z > boundsB_max.z) return OverlapResult.No;
                    if (boundsA_max.z - tolerance.z < boundsB_min.z) return OverlapResult.No;

                    // Example for TestType 5, with A y [5,6], B y [0,5] and tolerance 0.1: 5 > 5
                    // is false and 5.9 < 0 is false, so the result is Yes. The default branch
                    // would return No, because 5.1 > 5.
                    if (rules.TestType == 5)
                    {
                        if (boundsA_min.y > boundsB_max.y) return OverlapResult.No;
                        if (boundsA_max.y - tolerance.y < boundsB_min.y) return OverlapResult.No;
                    }
                    else if (rules.TestType == 6)
                    {
                        if (boundsA_min.y + tolerance.y > boundsB_max.y) return OverlapResult.No;
                        if (boundsA_max.y < boundsB_min.y) return OverlapResult.No;
                    }
                    else
                    {
                        if (boundsA_min.y + tolerance.y > boundsB_max.y) return OverlapResult.No;
                        if (boundsA_max.y - tolerance.y < boundsB_min.y) return OverlapResult.No;
                    }

                    return OverlapResult.Yes;
                }

                /// <summary>
                /// Each tree node carries two state bits, 0 and 1. The pair is processed as AB when
                /// A's node has bit 0 and B's node has bit 1; otherwise the reverse (A bit 1, B bit
                /// 0) is tried with AB false; with neither, the node pair is pruned. If both
                /// pairings hold, only AB is used.
                /// </summary>
                protected override int findPairs(int idxA, int idxB, double progressStep)
                {
                    if (userCancelState.request) return 0;
                    var processA = treeStatesA[0].IsSet(idxA) && treeStatesB[1].IsSet(idxB);
                    if (!processA)
                    {
                        if (!treeStatesA[1].IsSet(idxA) || !treeStatesB[0].IsSet(idxB))
                        {
                            // A pruned branch still reports its whole share of progress, so the
                            // steps add up to the full amount.
                            progress.clashing.step(progressStep);
                            return 0;
                        }
                    }

                    // The swap flag is the negation of processA, so the box test knows which
                    // pairing matched.
                    var overlap = OverlapAabbFunc(idxA, idxB, !processA);
                    if (overlap == OverlapResult.No)
                    {
                        progress.clashing.step(progressStep);
                        return 0;
                    }

                    // progressStep is divided among child calls so their steps sum to the parent's
                    // share. For example, a step of 1.0 at two internal nodes becomes four calls
                    // of 0.25 each.
                    int numPairs = 0;
                    if (treeA.isLeafNode(idxA))
                    {
                        if (treeB.isLeafNode(idxB))
                        {
                            numPairs += tryAddPair(idxA, idxB, processA, overlap == OverlapResult.Inside);
                            progress.clashing.step(progressStep);
                        }
                        else
                        {
                            progressStep *= 0.5;
                            numPairs += findPairs(idxA, treeB.getLeftNode(idxB), progressStep);
                            numPairs += findPairs(idxA, treeB.getRightNode(idxB), progressStep);
                        }
                    }
                    else if (treeB.isLeafNode(idxB))
                    {
                        progressStep *= 0.5;
                        numPairs += findPairs(treeA.getLeftNode(idxA), idxB, progressStep);
                        numPairs += findPairs(treeA.getRightNode(idxA), idxB, progressStep);
                    }
                    else
                    {
                        progressStep *= 0.25;
                        numPairs += findPairs(treeA.getLeftNode(idxA), treeB.getLeftNode(idxB), progressStep);
                        numPairs += findPairs(treeA.getLeftNode(idxA), treeB.getRightNode(idxB), progressStep);
                        numPairs += findPairs(treeA.getRightNode(idxA), treeB.getLeftNode(idxB), progressStep);
                        numPairs += findPairs(treeA.getRightNode(idxA), treeB.getRightNode(idxB), progressStep);
                    }

                    return numPairs;
                }

                /// <summary>
                /// Regular pairs go through the item's Exec path.
                /// </summary>
                protected override bool NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt,
                    ref ClashesPair pair, out bool dup)
                {
                    return narrowPhaseItem.Exec(duplicatesOpt, ref pair, out dup);
                }

                private readonly InstanceCadPartRegular instA;

                /// <summary>
                /// Per-node state bits for A's tree, read in findPairs together with treeStatesB.
                /// </summary>
                private readonly ArrayStates[] treeStatesA;
                private readonly QuantizedBvh treeA;
                /// <summary>
                /// Chosen once in the constructor from rules.TestType.
                /// </summary>
                private readonly OverlapAabb OverlapAabbFunc;

                public FindPairsProcessReg(InstanceCadPartRegular instA, InstanceCadPartRegular instB, ClashesPairRules rules, ProgressData progress, Func<ClashesPair, bool> accum)
                    : base(instA, instB, rules, progress, accum)
                {
                    this.instA = instA;
                    treeStatesA = instA.clashesData.treeStates;
                    treeA = instA.cadPart.tree;

                    // Regular pairs keep one contact per pair.
                    maxContacts = 1;

                    // TestType 5 and 6 both use the one-sided vertical test; every other value
                    // uses overlapAabb.
                    if (rules.TestType == 5)
                        OverlapAabbFunc = overlapAabbDirectAbove;
                    else if (rules.TestType == 6)
                        OverlapAabbFunc = overlapAabbDirectAbove;
                    else
                        OverlapAabbFunc = overlapAabb;
                }
            }
        }
    }

    /// <summary>
    /// Refers to one fragment of a point-cloud instance, giving read and write access to that
    /// fragment's visible_colors entry. The constructor stores null when the instance is not a
    /// point cloud, which makes IsValid false. visible_color dereferences the instance and its
    /// array, so callers check IsValid first and need the instance loaded.
    /// </summary>
    private struct ObjPointCloudAccess
    {
        public SceneBuilder.InstanceCadPartPointCloud instanceCadPart;
        public int indxFragment;

        public bool IsValid => instanceCadPart != null;
        public int visible_color
        {
            get => instanceCadPart.visible_colors[indxFragment];
            set => instanceCadPart.visible_colors[indxFragment] = value;
        }

        public ObjPointCloudAccess(InstanceCadPart instanceCadPart, int indxFragment)
        {
            this.instanceCadPart = instanceCadPart as SceneBuilder.InstanceCadPartPointCloud;
            this.indxFragment = indxFragment;
        }
    }

    /// <summary>
    /// Runtime instance of a point-cloud part. visible_colors holds one entry per fragment and
    /// exists only while the instance is loaded. HighlightLevel caches the value computed by
    /// GetHighlightLevel.
    /// </summary>
    private class InstanceCadPartPointCloud : InstanceCadPart
    {
        public CadPartPointCloud cadPart;
        public int[] visible_colors;
        public ClashesDataPC clashesData;
        public PointCloudTree.PotreeWalker walkerFrontToBackPlanes = new ();
        public int HighlightLevel = -1;

        /// <summary>
        /// Halves the diagonal of the transformed tree bounds until it drops below minSize,
        /// counting the halvings, up to 8. For example, with minSize 2.8 and a diagonal of 20, the
        /// size goes 20 to 10 to 5 to 2.5, giving level 3. The result is cached, so later calls
        /// return it even if matrix changes.
        /// </summary>
        internal int GetHighlightLevel()
        {
            if (HighlightLevel >= 0)
                return HighlightLevel;

            var bounds = EntitiesFactoryCad.TransformMinMax(cadPart.tree.m_AabbMin, cadPart.tree.m_AabbMax, matrix);
            float size0 = (bounds.max - bounds.min).magnitude;
            // Twice the highlight half-size, times a 1.4 margin.
            double minSize = SceneBuilder.PCloudHighlightHalfSizeBox * 2 * 1.4;
            float size = size0;
            HighlightLevel = 0;
            for (int k = 0; k < 8; k++)
            {
                if (minSize > size)
                    break;
                HighlightLevel++;
                size *= 0.5f;
            }
            Log.Write($"HighlightLevel = {HighlightLevel}");

            return HighlightLevel;
        }

        public override CadPart CadPartBase => cadPart;

        public InstanceCadPartPointCloud(CadPartPointCloud cadPart, int index)
        {
            this.cadPart = cadPart;
            this.index = index;
        }

        /// <summary>
        /// Creates the clash data at most once, and only while AccessibleDraw is true. Returns
        /// whether the data exists.
        /// </summary>
        public bool TryInitClashesData()
        {
            if (AccessibleDraw && clashesData == null)
                clashesData = new ClashesDataPC(this);
            return clashesData != null;
        }

        /// <summary>
        /// If the part cannot be loaded, the instance stays unloaded and no color array is
        /// allocated. cadPart.Use here pairs with cadPart.UnUse in UnLoad.
        /// </summary>
        public override void Load()
        {
            if (!cadPart.Loaded)
            {
                cadPart.Load();
                if (!cadPart.Loaded)
                    return;
            }

            var numFragments = cadPart.fragments.Length;
            visible_colors = new int[numFragments];

            cadPart.Use();
            Loaded = true;
        }

        /// <summary>
        /// Acts only when Loaded is set, so each Use is matched by exactly one UnUse.
        /// </summary>
        public override void UnLoad()
        {
            if (Loaded)
            {
                visible_colors = null;
                Loaded = false;
                unloadState = UnloadState.None;
                cadPart.UnUse();
            }
        }

        /// <summary>
        /// Clash data for a point-cloud instance. Selection is kept per instance, as one flag for
        /// each search set, instead of per tree node.
        /// </summary>
        public class ClashesDataPC : ClashesData
        {
            private readonly InstanceCadPartPointCloud instanceCadPartPointCloud;

            public override InstanceCadPart InstanceCadPart => instanceCadPartPointCloud;

            public bool[] selectedForTest = new bool[2];

            public ClashesDataPC(InstanceCadPartPointCloud instanceCadPartPointCloud)
            {
                this.instanceCadPartPointCloud = instanceCadPartPointCloud;
            }

            /// <summary>
            /// null asks whether the instance is selected in either set; true checks set 1 and
            /// false checks set 0.
            /// </summary>
            public bool IsExistSelected(bool? B = null) => B == null ? selectedForTest[0] || selectedForTest[1] : selectedForTest[(bool)B ? 1 : 0];

            public void FillSelected(int indx)
            {
                var entityId = instanceCadPartPointCloud.entityID;
                // The flag is set from whether the instance's entity is selected in the scene
                // hierarchy.
                selectedForTest[indx] = SceneBuilder.THIS.treeModelSceneImpl.getIsSelectedInHierarchy(entityId);
            }

            internal override ClashesData.FindPairsProcess
                CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB, ClashesPairRules rules, ProgressData progress, Func<ClashesPair, bool> accum)
            {
                // instA is cast to the point-cloud type; a different type arrives as null.
                return new FindPairsProcessPC(instA as InstanceCadPartPointCloud, instB, rules, progress, accum);
            }

            /// <summary>
            /// Pair finder for a point-cloud instance A against a regular instance B. It descends
            /// B's tree in findPairs and, at B's leaves, tests cloud nodes through tryAddPair or
            /// TraversePCNodes.
            /// </summary>
            private class FindPairsProcessPC : FindPairsProcess
            {
                private readonly InstanceCadPartPointCloud instPC;
                private readonly bool[] selectedForTestA;
                private readonly PointCloudTree treeA;
                /// <summary>
                /// Cloud nodes that have already yielded an accepted contact in TraversePCNodes.
                /// The set lives for the whole process, so its Count caps the contacts across all
                /// of B's leaves.
                /// </summary>
                private readonly HashSet<int> processedNodes = new HashSet<int>();

                /// <summary>
                /// A's object id is the cloud node index, and A's first-object entity is fixed at
                /// 0. The loop runs the narrow phase for objIdB and for the following object ids
                /// that map to the same entity eIdB. For example, if objects 10, 11 and 12 map to
                /// entity 7 and object 13 maps to entity 9, it tests 10, 11 and 12. complete is
                /// always true; numContacts is 1 when the last accepted tryAccum call returned
                /// true.
                /// </summary>
                private (int numContacts, bool complete) tryAddPair(int pcNodeIdxA, int geometryEntityA, int idxB, bool AB, Func<ClashesPair, bool> tryAccum)
                {
                    int objIdA_ = pcNodeIdxA;
                    treeB.getNodeInfo(idxB, out var geometryB, out var objectB, out var statusFlagsB);
                    var objIdB = (geometryB << 16) | objectB;

                    var pairObj = new ClashesSortedPair(instPC.index, objIdA_, instB.index, objIdB);
                    if (processedObj.Contains(pairObj)) return (0, true);
                    int eIdB = instB.dbc.objectToEntityMap[objIdB];
                    int eIdFirstObjectA = 0;
                    int eIdFirstObjectB = instB.dbc.firstObjectStates.PreviousSetBit(eIdB);
                    // The object pair is recorded before the other checks, so the same node and
                    // object pair is never retried.
                    processedObj.Add(pairObj);

                    var pairFirstObject = new ClashesSortedPair(instPC.entityID.FactoryId, eIdFirstObjectA, instB.dbc.EntitiesFactoryId, eIdFirstObjectB);
                    if (rules.IsCollideAsFirstObject && processedFirstObject.Contains(pairFirstObject))
                        return (0, true);

                    var pairGeometry = new ClashesSortedPair(instPC.entityID.FactoryId, geometryEntityA, instB.dbc.EntitiesFactoryId, eIdB);
                    if (processedGeometry.Contains(pairGeometry))
                        return (0, true);

                    bool ret = false;
                    do
                    {
                        var pair = new ClashesPair(new ObjID(instPC.index, objIdA_), new ObjID(instB.index, objIdB));
                        if (narrowPhaseExec(ref pair))
                        {
                            processedFirstObject.Add(pairFirstObject);
                            processedGeometry.Add(pairGeometry);
                            // The narrow phase always sees the cloud side first; the pair is only
                            // swapped for accumulation.
                            if (!AB)
                                pair.Swap();
                            ret = tryAccum(pair);
                            if (!ret)
                                break;
                        }
                        // With MaxCollectCloudContacts of 0, only the first object of the entity
                        // is tested.
                        if (rules.MaxCollectCloudContacts == 0)
                            break;
                    }
                    while (++objIdB != instB.dbc.objectToEntityMap.Length && instB.dbc.objectToEntityMap[objIdB] == eIdB);

                    return (ret ? 1 : 0, true);
                }

                /// <summary>
                /// When set, the accumulator in FindPairs2 refuses a cloud node that already
                /// produced a contact.
                /// </summary>
                static readonly bool skipSameNode = true;
                /// <summary>
                /// A's box is taken directly from the cloud tree node. B's box is mapped through
                /// mB2A and mB2A_ABS, then both are compared with the same tolerance rule as the
                /// regular test.
                /// </summary>
                bool overlapAabb(int idxA, int idxB)
                {
                    var nodeA = treeA.nodes[idxA];
                    treeA.getNodeAABB(nodeA, out var minA, out var maxA);

                    var nodeB = treeB.m_quantizedContiguousNodes[idxB];

                    var minB = treeB.unQuantize(ref nodeB.aabbMin);
                    var maxB = treeB.unQuantize(ref nodeB.aabbMax);
                    var centerB = (minB + maxB) * 0.5f;
                    var extentsB = maxB - centerB;
                    centerB = mB2A.MultiplyPoint3x4(centerB);
                    extentsB = mB2A_ABS.MultiplyVector(extentsB);
                    minB = centerB - extentsB;
                    maxB = centerB + extentsB;

                    if (minA.x + tolerance.x > maxB.x) return false;
                    if (maxA.x - tolerance.x < minB.x) return false;
                    if (minA.y + tolerance.y > maxB.y) return false;
                    if (maxA.y - tolerance.y < minB.y) return false;
                    if (minA.z + tolerance.z > maxB.z) return false;
                    if (maxA.z - tolerance.z < minB.z) return false;
                    return true;
                }

                /// <summary>
                /// Moves center through the inverse collision transform into the cloud's space. It
                /// keeps the last node that FindNodesWithPoint yields from startNode, and returns
                /// startNode when none is yielded.
                /// </summary>
                int FindLastNode(int startNode, in vim.Vector3d center)
                {
                    int last_node = -1;
                    var pos = instPC.transform_collision.TransformPointInv(center).toUnity2();
                    foreach (var idx in instPC.cadPart.tree.FindNodesWithPoint(pos, startNode))
                        last_node = idx;
                    if(last_node == -1) {
                        Log.Write("last_node == -1");
                        last_node = startNode;
                    }
                    return last_node;
                }

                /// <summary>
                /// Tests one cloud node against B's leaf. An accepted pair overwrites pairs[0] and
                /// adds the node to processedNodes, so after a traversal pairs[0] holds the last
                /// accepted contact.
                /// </summary>
                private (int numContacts, bool complete) FindPairs2(ClashesPair[] pairs, int pcNodeIdxA, int idxB, bool AB, double progressStep)
                {
                    var (numContacts, complete) = tryAddPair(pcNodeIdxA, pcNodeIdxA, idxB, AB, pair =>
                    {
                        if (skipSameNode && processedNodes.Contains(pcNodeIdxA))
                            return false;
                        processedNodes.Add(pcNodeIdxA);
                        pairs[0] = pair;
                        return true;
                    });
                    return (numContacts, complete);
                }

                /// <summary>
                /// Depth-first walk of the cloud subtree under parentNodeIdx against one B leaf,
                /// pruned by the box test. Because tryAddPair always reports complete, a node with
                /// no contact skips its whole subtree. The walk also stops once processedNodes
                /// reaches MaxCollectCloudContacts.
                /// </summary>
                private (int numContacts, bool complete) TraversePCNodes(ClashesPair[] pair, int parentNodeIdx, int idxB,
                    bool AB, double progressStep)
                {
                    var numContacts = 0;
                    var complete = false;

                    if (userCancelState.request) return (0, false);
                    if (!overlapAabb(parentNodeIdx, idxB))
                    {
                        progress.clashing.step(progressStep);
                        return (0, false);
                    }

                    var node = treeA.nodes[parentNodeIdx];
                    Log.Write(GlobalConfig.LogFlag.NodeSearch, $"node {node.AbsLevel}.{node.Index}");
                    using (new Log.ScopedIndent())
                    {
                        var (nd, c) = FindPairs2(pair, parentNodeIdx, idxB, AB, progressStep);
                        var skipChilds = c && nd == 0;
                        if (skipChilds)
                            return (nd, true);

                        if (nd > 0)
                            Log.Write(GlobalConfig.LogFlag.NodeSearch, $"num contacts = {nd}");
                        
                        if (processedNodes.Count >= rules.MaxCollectCloudContacts)
                            return (nd, true);

                        numContacts += nd;

                        if (node.HasChild)
                        {
                            // Each child gets an equal share of this node's progress step.
                            progressStep /= node.ChildsCount;
                            for (uint i = 0; i < node.ChildsCount; i++)
                            {
                                int idxChild = (int)(node.FirstChildIndex + i);
                                var (nodes, complete_) = TraversePCNodes(pair, idxChild, idxB, AB, progressStep);
                                numContacts += nodes;
                                if (c)
                                    complete = true;
                            }
                        }
                    }

                    return (numContacts, complete);
                }

                /// <summary>
                /// Pairs a cloud node with a B tree node, using the same two-way search-set rule as
                /// the regular finder but with A's flags taken per instance. At an internal B node
                /// both children are tried with half the step. At a B leaf, either the cloud
                /// subtree is walked, when more than one contact is allowed, or this node is tested
                /// once.
                /// </summary>
                protected override int findPairs(int pcNodeIdxA, int idxB, double progressStep)
                {
                    if (userCancelState.request) return 0;

                    if (!selectedForTestA[0] || !treeStatesB[1].IsSet(idxB))
                    {
                        if (!selectedForTestA[1] || !treeStatesB[0].IsSet(idxB))
                        {
                            progress.clashing.step(progressStep);
                            return 0;
                        }
                    }

                    if (!overlapAabb(pcNodeIdxA, idxB))
                    {
                        progress.clashing.step(progressStep);
                        return 0;
                    }

                    int numPairs = 0;
                    if (treeB.isLeafNode(idxB))
                    {
                        // AB is true for the A-in-set-0 pairing; otherwise the reverse pairing
                        // passed the check above.
                        bool AB = selectedForTestA[0] && treeStatesB[1].IsSet(idxB);
                        if (rules.MaxCollectCloudContacts > 1)
                        {
                            var pair = new ClashesPair[1];
                            // The timer exists only when LogFlags equals NodeSearch exactly. A
                            // null value is allowed in a using declaration.
                            using var stopWatch = GlobalConfig.LogFlags == GlobalConfig.LogFlag.NodeSearch ? LogStopwatch.New($"traversePCNodes: {nameof(idxB)}={idxB}") : null;
                            var (ndd, b) = TraversePCNodes(pair, pcNodeIdxA, idxB, AB, progressStep);
                            
                            if (ndd > 0)
                            {
                                Log.Write(GlobalConfig.LogFlag.NodeSearch, $"contacts = {ndd}");
                                // Only the last accepted contact from the walk reaches accum; ndd
                                // counts every contact found.
                                accum(pair[0]);
                            }
                            else if (b)
                            {
                                Log.Write(GlobalConfig.LogFlag.NodeSearch, "already collided");
                            }
                            numPairs += ndd;
                            return numPairs;
                        }
                        else
                        {
                            {
                                // geometryEntityA is 0 here, so geometry dedupe works per B entity
                                // for this cloud instance.
                                var nd = tryAddPair(pcNodeIdxA, 0, idxB, AB, accum);
                                numPairs += nd.numContacts;
                                if (nd.complete) return numPairs;
                            }

                            // Children are tried in order, and the first one that yields a pair
                            // ends the loop.
                            var node = treeA.nodes[pcNodeIdxA];
                            if (node.HasChild)
                            {
                                progressStep /= node.ChildsCount;
                                for (uint i = 0; i < node.ChildsCount; i++)
                                {
                                    int idxChild = (int)(node.FirstChildIndex + i);
                                    var nd = findPairs(idxChild, idxB, progressStep);
                                    if (nd > 0)
                                    {
                                        numPairs += nd;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        progressStep *= 0.5;
                        numPairs += findPairs(pcNodeIdxA, treeB.getLeftNode(idxB), progressStep);
                        numPairs += findPairs(pcNodeIdxA, treeB.getRightNode(idxB), progressStep);
                    }

                    return numPairs;
                }

                protected override bool NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt,
                    ref ClashesPair pair, out bool dup)
                {
                    // Cloud pairs go through the item's point-cloud execution path.
                    return narrowPhaseItem.ExecPointCloud(duplicatesOpt, ref pair, out dup);
                }

                public FindPairsProcessPC(InstanceCadPartPointCloud instA, InstanceCadPartRegular instB, ClashesPairRules rules, ProgressData progress, Func<ClashesPair, bool> accum) : base(instA, instB, rules, progress, accum)
                {
                    instPC = instA;
                    selectedForTestA = instA.clashesData.selectedForTest;
                    treeA = instA.cadPart.tree;
                    // The contact limit comes from the rules instead of the single contact used
                    // for regular pairs.
                    maxContacts = rules.MaxCollectCloudContacts;
                }
            }
        }
    }
}
