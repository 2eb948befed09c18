/*
 * Compares two Cad trees field by field and reports each mismatch as a "1. path == value; 2. path
 * == value" string; the same partial class also prepares the per-instance state that a clash test
 * reads. The comparison overloads recurse from Cad to CadPart, Fragment, Fragment.Buf and then
 * each channel array, passing a growing path prefix down so that every message names where it
 * arose. On the scene side, entity ids and permanent ids are resolved to their CAD factories and
 * transforms, and search-set references are turned into search conditions. Those searches are run,
 * and the resulting hierarchy selection is copied into each instance's clashesData as the A set
 * (slot 0), the B set (slot 1), exclusions and both-side ignore rules. Each copy step invalidates
 * and rebuilds the hierarchy selection states before reading them, so it reads the state left by
 * the search it has just awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using m = project.settings.VisualTabModelImpl;

public sealed partial class SceneBuilder
{
    public partial class ProjectDeserializer : IDisposable
    {


        /// <summary>
        /// The vector and matrix comparers are all constructed with the same 1e-4 argument, while
        /// the Color32 comparer takes none.
        /// </summary>
        private static readonly Vector2EqualityComparer vector2EqualityComparer = new Vector2EqualityComparer(1e-4f);
        private static readonly Vector3EqualityComparer vector3EqualityComparer = new Vector3EqualityComparer(1e-4f);
        private static readonly Vector4EqualityComparer vector4EqualityComparer = new Vector4EqualityComparer(1e-4f);
        private static readonly Matrix4x4EqualityComparer matrixEqualityComparer = new Matrix4x4EqualityComparer(1e-4f);
        private static readonly Color32EqualityComparer color32EqualityComparer = new Color32EqualityComparer();

        /// <summary>
        /// Yields nothing when both Cads are null or everything matches, and one message when only
        /// one side is null. Name and matrix are both checked before the parts, so a renamed Cad
        /// with a different part count yields the name line and then the count line. The name test
        /// is ordinal and ignores case, so "Wall" against "WALL" is not a difference.
        /// </summary>
        private static IEnumerable<string> GetDifferences(Cad c1, Cad c2, string prefix)
        {
            string result;
            if (CheckNullReferences(c1, c2, prefix, out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            if (string.Compare(c1.Name, c2.Name, StringComparison.OrdinalIgnoreCase) != 0)
                yield return $"1. {prefix}.Name == {c1.Name}; " +
                             $"2. {prefix}.Name == {c2.Name}";
            if (!matrixEqualityComparer.Equals(c1.matrix, c2.matrix))
                yield return $"1. {prefix}.matrix == {c1.matrix.ToString()}; " +
                             $"2. {prefix}.matrix == {c2.matrix.ToString()}";

            // A one-sided null part list or a count mismatch stops here, because parts are paired
            // by position and a shift would compare unrelated parts. Any name or matrix messages
            // have already been yielded by this point.
            if (CheckNullReferences(c1.cadParts, c2.cadParts, $"{prefix}.cadParts", out result))
            {
                if (result != null) yield return result;
                yield break;
            }
            
            if (c1.cadParts.Count != c2.cadParts.Count)
            {
                yield return $"1. {prefix}.cadParts count == {c1.cadParts.Count}; " +
                             $"2. {prefix}.cadParts count == {c2.cadParts.Count}";
                yield break;
            }

            int cadPartsCount = c1.cadParts.Count;
            // The prefix grows at each level, so a deep mismatch reads like
            // "cad.cadParts[2].fragments[0].buf.vertices[5]".
            for (int i = 0; i < cadPartsCount; i++)
                foreach (string difference in GetDifferences(c1.cadParts[i], c2.cadParts[i], $"{prefix}.cadParts[{i}]"))
                    yield return difference;
        }

        /// <summary>
        /// Same pattern one level down, except that fragments is an array and its size comes from
        /// Length.
        /// </summary>
        private static IEnumerable<string> GetDifferences(CadPart cp1, CadPart cp2, string prefix)
        {
            string result;
            if (CheckNullReferences(cp1, cp2, prefix, out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            if (CheckNullReferences(cp1.fragments, cp2.fragments, $"{prefix}.fragments", out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            if (cp1.fragments.Length != cp2.fragments.Length)
            {
                yield return $"1. {prefix}.fragments count == {cp1.fragments.Length}; " +
                             $"2. {prefix}.fragments count == {cp2.fragments.Length}";
                yield break;
            }

            int fragmentsCount = cp1.fragments.Length;
            for (int i = 0; i < fragmentsCount; i++)
                foreach (string difference in GetDifferences(cp1.fragments[i], cp2.fragments[i], $"{prefix}.fragments[{i}]"))
                    yield return difference;
        }

        private static IEnumerable<string> GetDifferences(Fragment f1, Fragment f2, string prefix)
        {
            string result;
            if (CheckNullReferences(f1, f2, prefix, out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            // The buffer is read through reflection: the first non-public instance field whose
            // declared type is exactly Fragment.Buf. First() throws InvalidOperationException when
            // there is no such field, and because this is an iterator the throw surfaces while the
            // caller enumerates. The lookup is repeated for every fragment pair.
            System.Reflection.FieldInfo f = (from x in typeof(Fragment).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                                             where x.FieldType == typeof(Fragment.Buf)
                                             select x).First();
            Fragment.Buf f1_buf = (Fragment.Buf)f?.GetValue(f1);
            Fragment.Buf f2_buf = (Fragment.Buf)f?.GetValue(f2);

            // This check reuses the fragment's own prefix, so a one-sided null buffer is reported
            // at the fragment path without ".buf".
            if (CheckNullReferences(f1_buf, f2_buf, prefix, out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            foreach (string difference in GetDifferences(f1_buf, f2_buf, $"{prefix}.buf"))
                yield return difference;
        }

        /// <summary>
        /// topology is compared exactly with !=. Each channel is then compared on its own, so one
        /// buffer can report differences in several channels. surface uses the default int
        /// comparer.
        /// </summary>
        private static IEnumerable<string> GetDifferences(Fragment.Buf b1, Fragment.Buf b2, string prefix)
        {
            string result;
            if (CheckNullReferences(b1, b2, prefix, out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            if (b1.topology != b2.topology)
                yield return $"1. {prefix}.topology == {b1.topology}; " +
                             $"2. {prefix}.topology == {b2.topology}";

            foreach (string difference in GetDifferences(b1.vertices, b2.vertices, vector3EqualityComparer, prefix, "vertices"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.normals, b2.normals, vector3EqualityComparer, prefix, "normals"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.tangents, b2.tangents, vector4EqualityComparer, prefix, "tangents"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.uvs1, b2.uvs1, vector2EqualityComparer, prefix, "uvs1"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.uvs2, b2.uvs2, vector2EqualityComparer, prefix, "uvs2"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.colors, b2.colors, color32EqualityComparer, prefix, "colors"))
                yield return difference;
            foreach (string difference in GetDifferences(b1.surface, b2.surface, EqualityComparer<int>.Default, prefix, "surface"))
                yield return difference;
        }

        /// <summary>
        /// Serves every channel, since arrays implement IReadOnlyList&lt;T&gt;. A count mismatch
        /// stops the comparison, but element mismatches do not: every differing index yields its
        /// own line. For example, vertices that differ at 2 of 1000 positions give 2 lines.
        /// </summary>
        private static IEnumerable<string> GetDifferences<T>(IReadOnlyList<T> a1, IReadOnlyList<T> a2, IEqualityComparer<T> ec, string prefix, string postfix)
        {
            string result;
            if (CheckNullReferences(a1, a2, $"{prefix}.{postfix}", out result))
            {
                if (result != null) yield return result;
                yield break;
            }

            if (a1.Count != a2.Count)
            {
                yield return $"1. {prefix}.{postfix} count == {a1.Count}; " +
                             $"2. {prefix}.{postfix} count == {a2.Count}";
                yield break;
            }

            int elementsCount = a1.Count;
            for (int i = 0; i < elementsCount; i++)
                if (!ec.Equals(a1[i], a2[i]))
                    yield return $"1. {prefix}.{postfix}[{i}] == {a1[i].ToString()}; " +
                                 $"2. {prefix}.{postfix}[{i}] == {a2[i].ToString()}";
        }

        /// <summary>
        /// Returns true when the caller must stop. That happens when both sides are null (result is
        /// null, nothing to report) or exactly one is null (result says which side). It returns
        /// false with a null result when both are present. Null messages join the two sides with a
        /// newline, while other messages use "; ".
        /// </summary>
        private static bool CheckNullReferences(object o1, object o2, string prefix, out string result)
        {
            if (o1 == null && o2 == null)
            {
                result = null;
                return true;
            }
            if (o1 == null)
            {
                result = $"1. {prefix} == null\n" +
                         $"2. {prefix} != null";
                return true;
            }
            if (o2 == null)
            {
                result = $"1. {prefix} != null\n" +
                         $"2. {prefix} == null";
                return true;
            }
            result = null;
            return false;
        }
    }

    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        #region AllData

        public List<ralveto.Project.Props5.IEntitiesFactory> entitiesFactories;

        private volatile bool busy;
        private long busy_count;
        private int selectionCount;
        private bool selectionCountValid;
        private int postSelectionCount;
        private bool postSelectionCountValid;

        private bool _smartSelectionChanged = false;
        private long _smartSelectionChangedCounter = 0;

        private SmartSelectionRW smartSelection;

        private long cur_markerSearchSetStateRevision;
        private int cur_revision_combined;
        private int cur_UserPropsModifyCounter;
        private int cur_UserPropValuesModifyCounter;

        private int batchModeCounter;

        #endregion

        #region ITreeModelSwitchback

        /// <summary>
        /// Only an ObjRender that THIS resolves through GetObjRegularAccess maps to an id, namely
        /// the entityFactoryParent of its instance's dbc. A non-render object, a failed lookup or a
        /// missing dbc all give EntityID.Empty.
        /// </summary>
        public ralveto.Project.Props5.EntityID InstanceCadPartEntityIDbyObj(Obj obj)
        {
            if ((obj is ObjRender objRender) && THIS.GetObjRegularAccess(objRender.ObjId, out var objAccess))
                return objAccess.instanceCadPart.dbc?.entityFactoryParent ?? ralveto.Project.Props5.EntityID.Empty;

            return ralveto.Project.Props5.EntityID.Empty;
        }

        /// <summary>
        /// Forwards to the owning factory only when TryGetFactory yields an EntitiesFactoryCad.
        /// Otherwise it returns false with a default Matrix4x4, not the identity.
        /// </summary>
        public bool GetInstanceCadPartMatrix(ralveto.Project.Props5.EntityID instId, out Matrix4x4 matrix)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad factory)
                return factory.GetInstanceCadPartMatrix(instId, out matrix);

            matrix = default;
            return false;
        }

        /// <summary>
        /// Unlike the matrix getter, the fallback here is an identity transform, so a caller that
        /// ignores the false result still holds a usable transform. virt is passed through
        /// unchanged.
        /// </summary>
        public bool GetInstanceCadPartTransform(ralveto.Project.Props5.EntityID instId, out vim.Transform_d transform, bool virt = true)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad factory)
                return factory.GetInstanceCadPartTransform(instId, out transform, virt);

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        public bool GetInstanceCadPartUserTransform(ralveto.Project.Props5.EntityID instId, out vim.Transform_d transform, bool virt = true)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad factory)
                return factory.GetInstanceCadPartUserTransform(instId, out transform, virt);

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        /// <summary>
        /// Also fails when the factory has no cad. The model matrix comes from the cad itself, not
        /// from any instance.
        /// </summary>
        public bool GetCadModelMatrix(ralveto.Project.Props5.EntityID instId, out vim.Transform_d transform)
        {
            if (TryGetFactory(instId) is EntitiesFactoryCad factory && factory.cad != null)
            {
                transform = factory.cad.model_matrix_d;
                return true;
            }

            transform = vim.Transform_d.CreateIdentity();
            return false;
        }

        /// <summary>
        /// 0 is returned when no CAD factory owns the entity.
        /// </summary>
        public long GetCadHostAppId(ralveto.Project.Props5.EntityID entityId)
        {
            if (TryGetFactory(entityId) is EntitiesFactoryCad factory)
                return factory.cad_HostAppId;

            return 0L;
        }

        public bool Find(ralveto.Project.Props5.EntityID entityId, out ralveto.Project.PermanentInstanceCadPartId permanentId)
        {
            if (TryGetFactory(entityId) is EntitiesFactoryCad factory)
                return factory.Find(entityId, out permanentId);

            permanentId = default;
            return false;
        }

        /// <summary>
        /// A nonzero sceneBindUniqueId is tried first in mapSceneBindUniqueId2Head, and a miss
        /// there falls through to the factory search. A nonzero cad_id then selects the factory
        /// whose cad_hash_uuid matches.
        /// </summary>
        public bool Find(ralveto.Project.PermanentInstanceCadPartId permanentId, out ralveto.Project.Props5.EntityID entityId)
        {
            if (permanentId.sceneBindUniqueId != 0L)
                if (mapSceneBindUniqueId2Head.TryGetValue(permanentId.sceneBindUniqueId, out entityId))
                    return true;

            EntitiesFactoryCad factory = null;
            if (permanentId.cad_id != 0)
                factory = items.FirstOrDefault(t => t.cad_hash_uuid == permanentId.cad_id);

            // When cad_id matched a factory, only that factory is asked, even if it does not find
            // the id. All factories are scanned in order only when cad_id is 0 or matched none,
            // and the first one that finds the id wins.
            if (factory != null)
            {
                if (factory.Find(permanentId, out entityId))
                    return true;
            }
            else
            {
                foreach (EntitiesFactoryCad item in items)
                {
                    if (item.Find(permanentId, out entityId))
                        return true;
                }
            }

            entityId = ralveto.Project.Props5.EntityID.Empty;
            return false;
        }

        #endregion


        /// <summary>
        /// Turns one side's search-set references into a single condition. Null or empty input is
        /// logged, leaves condition null and returns UnexpectedError, which every caller passes
        /// back up.
        /// </summary>
        private TreeModelResult makeCondition4ClashesTest(List<Evvirel.Clashes.SSearchSetRef> SearchSets, out ralveto.Project.Props5.Search.SetCondition condition)
        {
            condition = null;
            if (SearchSets == null || SearchSets.Count == 0)
            {
                amazon.lib.Log.Write("makeCondition4ClashesTest: conditions is empty");
                return TreeModelResult.UnexpectedError;
            }

            if (SearchSets.Count == 1)
            {
                Evvirel.Clashes.SSearchSetRef ssetr = SearchSets[0];
                var sSetRef = new ralveto.Project.Props5.Search.SetRef(ssetr.GUID, ssetr.path);
                condition = new ralveto.Project.Props5.Search.SetCondition(sSetRef, null);
            }
            else
            {
                // Several sets are OR-ed inside brackets, so three sets give the seven tokens "(
                // C1 OR C2 OR C3 )". The sss flag suppresses the OR before the first condition.
                var tokens = new List<ralveto.Project.Props5.Search.Set.Token>();
                tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.LeftBracket));  // (
                bool sss = true;
                foreach (var ssetr in SearchSets)
                {
                    if (sss)
                        sss = false;
                    else
                        tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.OR));      // OR

                    var sSetRef = new ralveto.Project.Props5.Search.SetRef(ssetr.GUID, ssetr.path);
                    var setCondition = new ralveto.Project.Props5.Search.SetCondition(sSetRef, null);
                    tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.Condition, setCondition));
                }
                tokens.Add(new ralveto.Project.Props5.Search.Set.Token(ralveto.Project.Props5.Search.Set.TokenEnum.RightBracket)); // )

                // The combined Set is wrapped with a null SetRef, the mirror of the single-set
                // case, which passes a SetRef and a null Set.
                var set = new ralveto.Project.Props5.Search.Set(false, ralveto.Project.Props5.Search.Set.ResolutionEnum.Any, tokens);
                condition = new ralveto.Project.Props5.Search.SetCondition(null, set);
            }

            return TreeModelResult.OK;
        }

        /// <summary>
        /// Copies the current hierarchy selection of every regular instance into slot indx of its
        /// selectedItemsForTest and bumps that slot's revision. prepareSelection4ClashesTest uses
        /// indx 0 for side A and 1 for side B.
        /// </summary>
        private void fillSelected4ClashesTest(int indx)
        {
            // Invalidating before Make means the states are rebuilt from the selection the
            // preceding search produced, not from an earlier build.
            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var regularInstance in GetInstancesCadPartRegular())
            {
                // Instances for which TryInitClashesData returns false are skipped and get no
                // entry for this side.
                if (regularInstance.TryInitClashesData())
                {
                    regularInstance.clashesData.selectedItemsForTest[indx].Set(regularInstance.dbc.IsSelectedStatesInHierarchy);
                    regularInstance.clashesData.selectedItemsForTest[indx].IncRevision();
                }
            }

            // Point-cloud instances keep their own per-side selection, filled by FillSelected
            // rather than copied from an ArrayStates.
            foreach (var ipc in GetInstancesCadPartPC())
            {
                if (ipc.TryInitClashesData())
                {
                    ipc.clashesData.FillSelected(indx);
                }
            }
        }

        /// <summary>
        /// Runs a search and applies AND_XOR of the resulting hierarchy selection to slot 0, slot 1
        /// or both, as chosen by A and B. A failed search returns before any slot is touched. Only
        /// regular instances that already have clashesData are processed; point-cloud selections
        /// stay as they are.
        /// </summary>
        private async System.Threading.Tasks.Task<TreeModelResult> excludeSelected4ClashesTest(ralveto.Project.Props5.Search.Condition condition, bool A = true, bool B = true)
        {
            TreeModelResult result = await search(condition);
            if (result != TreeModelResult.OK)
                return result;

            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var regularInstance in GetInstancesCadPartRegular())
            {
                if (regularInstance.clashesData != null)
                {
                    ralveto.Project.Props5.ArrayStates[] states = regularInstance.clashesData.selectedItemsForTest;
                    if (A)
                    {
                        states[0].AND_XOR(regularInstance.dbc.IsSelectedStatesInHierarchy);
                        states[0].IncRevision();
                    }
                    if (B)
                    {
                        states[1].AND_XOR(regularInstance.dbc.IsSelectedStatesInHierarchy);
                        states[1].IncRevision();
                    }
                }
            }
            return TreeModelResult.OK;
        }

        /// <summary>
        /// Runs no search; it sums what earlier steps stored. That is the cached set count of slot
        /// indx for each regular instance, plus one for each point-cloud instance flagged for that
        /// side. For example, two regular instances with 3 and 5 set items and one flagged point
        /// cloud give 9.
        /// </summary>
        private int countSelected4ClashesTest(int indx)
        {
            int result = 0;
            foreach (var regularInstance in GetInstancesCadPartRegular())
            {
                if (regularInstance.clashesData != null)
                {
                    result += regularInstance.clashesData.selectedItemsForTest[indx].CachedCountSetted;
                }
            }

            // point cloud
            foreach (var instance in THIS.instanceCadParts)
            {
                if (instance is InstanceCadPartPointCloud ipc
                    && ipc.clashesData != null
                    && ipc.clashesData.selectedForTest[indx])
                {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the two sides in a fixed order: clear the selection, search A and copy it to slot
        /// 0, then search B and copy it to slot 1. Exclusions come next and need both slots filled.
        /// Any non-OK result, including UserCancel, is returned at once and leaves the slots partly
        /// prepared.
        /// </summary>
        private async System.Threading.Tasks.Task<TreeModelResult> prepareSelection4ClashesTest(Evvirel.Clashes.SClashesTestCustomization sCustom)
        {
            TreeModelResult result;
            unSelectedAll();

            ralveto.Project.Props5.Search.SetCondition sc;
            result = makeCondition4ClashesTest(sCustom.SearchSetsA, out sc);
            if (result != TreeModelResult.OK) return result;
            result = await search(sc);
            if (result != TreeModelResult.OK) return result;

            fillSelected4ClashesTest(0);


            ralveto.Project.Props5.Search.SetCondition sc2;
            result = makeCondition4ClashesTest(sCustom.SearchSetsB, out sc2);
            if (result != TreeModelResult.OK) return result;
            result = await search(sc2);
            if (result != TreeModelResult.OK) return result;

            fillSelected4ClashesTest(1);

            var rule = sCustom.Rule;
            // Area, room and space exclusions apply to both sides, and any failure aborts the
            // preparation.
            if (rule.NotCollideAreas)
            {
                result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Areas));
                if (result != TreeModelResult.OK) return result;
            }

            if (rule.NotCollideRooms)
            {
                result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Rooms));
                if (result != TreeModelResult.OK) return result;
            }

            if (rule.NotCollideSpaces)
            {
                result = await excludeSelected4ClashesTest(GetRoomOrAreaSearchCondition(SpatialType.Spaces));
                if (result != TreeModelResult.OK) return result;
            }

            // Zones are excluded only when a zone search-set reference exists. Here only
            // UserCancel aborts; any other failure is turned into OK, and since a failed search
            // changes no slot, the zone exclusion is skipped.
            if (rule.NotCollideZones)
            {
                var searchSetRef = m.Instance.Zones.SearchSetRef;
                if (searchSetRef != null)
                {
                    var conditionZ = new ralveto.Project.Props5.Search.SetCondition(searchSetRef, null);
                    result = await excludeSelected4ClashesTest(conditionZ);
                    if (result == TreeModelResult.UserCancel) return result;
                    result = TreeModelResult.OK;
                }
            }

            // Each rule is mapped to the sides it narrows. Rule types outside the three cases
            // leave A and B false and are skipped, as are rules without search sets.
            if (sCustom.IgnoreRules != null && sCustom.IgnoreRules.Count > 0)
            {
                foreach (var srule in sCustom.IgnoreRules)
                {
                    bool A = false, B = false;
                    switch (srule.RuleType)
                    {
                        case (int)ClashDetection.IgnoreRuleType.BETWEEN_SELECTIONS: // A and B
                            A = true;
                            B = true;
                            break;
                        case (int)ClashDetection.IgnoreRuleType.INTERNAL_SELECTION: // A only
                            A = true;
                            break;
                        case (int)ClashDetection.IgnoreRuleType.EXTERNAL_SELECTION: // B only
                            B = true;
                            break;
                        default:
                            break;
                    }

                    if (A || B)
                    {
                        if (srule.SearchSets != null && srule.SearchSets.Count > 0)
                        {
                            ralveto.Project.Props5.Search.SetCondition sci;
                            result = makeCondition4ClashesTest(srule.SearchSets, out sci);
                            if (result != TreeModelResult.OK) return result;
                            result = await excludeSelected4ClashesTest(sci, A, B);
                            if (result != TreeModelResult.OK) return result;
                        }
                    }
                }
            }

            // Every non-OK result has already returned, so result is OK here.
            return result;
        }

        /// <summary>
        /// Runs the search for one ignore set. For each regular instance whose clashesData reports
        /// IsExistSelected, it appends a new ArrayStates sized to the hierarchy count and filled by
        /// Set to bothIgnore. Instances without clashesData are skipped, since the ?. then gives
        /// null rather than true, and each call appends at most one entry per instance.
        /// </summary>
        private async System.Threading.Tasks.Task<TreeModelResult> setIgnoreBothSearchSet4ClashesTest(List<Evvirel.Clashes.SSearchSetRef> SearchSets)
        {
            TreeModelResult result = makeCondition4ClashesTest(SearchSets, out ralveto.Project.Props5.Search.SetCondition sc);
            if (result != TreeModelResult.OK) return result;

            result = await search(sc);
            if (result != TreeModelResult.OK) return result;

            InvalidSelectedStatesInInHierarchy();
            MakeSelectedStatesInInHierarchy();
            foreach (var regularInstance in GetInstancesCadPartRegular())
            {
                if (regularInstance.clashesData?.IsExistSelected() == true)
                {
                    var clashesData = regularInstance.clashesData;
                    clashesData.bothIgnore ??= new List<ralveto.Project.Props5.ArrayStates>();
                    ralveto.Project.Props5.ArrayStates st = new ralveto.Project.Props5.ArrayStates(regularInstance.dbc.IsSelectedStatesInHierarchy.Count);
                    st.Set(regularInstance.dbc.IsSelectedStatesInHierarchy);
                    clashesData.bothIgnore.Add(st);
                }
            }
            return TreeModelResult.OK;
        }

        /// <summary>
        /// Records a rule for each SameSet and SpecifiedSets entry, holding the positions its
        /// searches took. indx counts calls to setIgnoreBothSearchSet4ClashesTest in order, so the
        /// rules SameSet, SpecifiedSets, SameSet get (indxA, indxB) = (0,0), (1,2), (3,3). The list
        /// stays null when no rule qualifies.
        /// </summary>
        private async System.Threading.Tasks.Task<(TreeModelResult res, List<ClashesBothSearchSetIgnoreRule> rules)> prepareBothSearchSetIgnoreRules4ClashesTest(Evvirel.Clashes.SClashesTestCustomization sCustom)
        {
            List<ClashesBothSearchSetIgnoreRule> rules = null;

            if (sCustom.IgnoreRules != null && sCustom.IgnoreRules.Count > 0)
            {
                int indx = 0;
                foreach (var srule in sCustom.IgnoreRules)
                {
                    if (srule.RuleType == Evvirel.Clashes.ClashesAPI.ClashTestIgnoreRule.eType.SameSet /*Both Search Set*/
                        || srule.RuleType == Evvirel.Clashes.ClashesAPI.ClashTestIgnoreRule.eType.SpecifiedSets /*Dual Search Set*/  )
                    {
                        rules ??= new List<ClashesBothSearchSetIgnoreRule>();
                        ClashesBothSearchSetIgnoreRule rule = new ClashesBothSearchSetIgnoreRule();

                        switch (srule.RuleType)
                        {
                            case Evvirel.Clashes.ClashesAPI.ClashTestIgnoreRule.eType.SameSet: // Both Search Set Ignore indx
                                // A failure returns null rules and drops those built so far, while
                                // the bothIgnore entries already appended remain on the instances.
                                TreeModelResult result = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSets);
                                if (result != TreeModelResult.OK)
                                    return (result, null);

                                rule.indxA = indx;
                                rule.indxB = indx;
                                indx++;

                                break;
                            // The two halves run as separate searches, so each gets its own
                            // consecutive position.
                            case Evvirel.Clashes.ClashesAPI.ClashTestIgnoreRule.eType.SpecifiedSets: // Pair Search Set Ignore indx
                                // Use search from A
                                TreeModelResult resultA = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSets);
                                if (resultA != TreeModelResult.OK)
                                    return (resultA, null);

                                rule.indxA = indx;
                                indx++;

                                // Use search from B
                                TreeModelResult resultB = await setIgnoreBothSearchSet4ClashesTest(srule.SearchSetsB);
                                if (resultB != TreeModelResult.OK)
                                    return (resultB, null);

                                rule.indxB = indx;
                                indx++;

                                break;
                            default:
                                break;
                        }
                        rules.Add(rule);
                    }
                }
            }

            return (TreeModelResult.OK, rules);
        }

        /// <summary>
        /// Handles each SameProperties rule in one of two ways. It either resolves the condition's
        /// attribute to a quick user attribute, kept in userAttrib, or caches the attribute on
        /// every regular instance and records the slot in indx. A rule with a null Condition aborts
        /// with UnexpectedError and null rules.
        /// </summary>
        private (TreeModelResult res, List<ClashesBothPropertyIgnoreRule> rules) prepareBothPropertyIgnoreRules4ClashesTest(Evvirel.Clashes.SClashesTestCustomization sCustom)
        {
            List<ClashesBothPropertyIgnoreRule> rules = null;

            if (sCustom.IgnoreRules != null && sCustom.IgnoreRules.Count > 0)
            {
                int indx = 0;
                foreach (var srule in sCustom.IgnoreRules)
                {
                    if (srule.RuleType == Evvirel.Clashes.ClashesAPI.ClashTestIgnoreRule.eType.SameProperties /*Both Property*/)
                    {
                        if (srule.Condition == null)
                        {
                            amazon.lib.Log.Write("prepareBothPropertyIgnoreRules4ClashesTest: conditions is empty");
                            return (TreeModelResult.UnexpectedError, null);
                        }

                        rules ??= new List<ClashesBothPropertyIgnoreRule>();
                        ClashesBothPropertyIgnoreRule rule = new ClashesBothPropertyIgnoreRule();

                        // The condition's flags go through uint into AttribBase.FlagsEnum, and the
                        // same value feeds both the quick lookup and the per-instance cache.
                        uint flags0 = (uint)srule.Condition.Flags;
                        ralveto.db.AttribBase base_attrib = srule.Condition.GetAttrib();

                        // GetQuickAttribs takes a list, so the single attribute is wrapped, and
                        // only the first returned user attribute is used.
                        ralveto.db.AttribBase[] attribsIn = { base_attrib };
                        List<ralveto.db.AttribBase> attribsInList = new List<ralveto.db.AttribBase>(attribsIn);
                        List<ralveto.db.UserAttrib> attribsOut;
                        THIS.project.UserProps.GetQuickAttribs(attribsInList, (ralveto.db.AttribBase.FlagsEnum)flags0, out attribsOut);
                        if (attribsOut != null && attribsOut.Count > 0)
                            rule.userAttrib = attribsOut[0];
                        else
                        {
                            // Only this cached path uses up an index. For rules [quick, cached,
                            // cached], the second gets indx 0, the third gets 1, and the first
                            // sets no indx. Instances are processed in parallel.
                            System.Threading.Tasks.Parallel.ForEach(GetInstancesCadPartRegular(), irat =>
                            {
                                if (irat.TryInitClashesData())
                                {
                                    // The instance's attribute for the rule sits at the rule's index (the pair test reads bothAttribIgnore[rule.indx]).
                                    var bothAttribIgnore = irat.clashesData.bothAttribIgnore ??= new List<ralveto.Project.Props5.DBConnection.CachedAttrib>();
                                    while (bothAttribIgnore.Count <= indx) bothAttribIgnore.Add(null);
                                    bothAttribIgnore[indx] = irat.dbc.GetCachedAttrib((ralveto.db.Attrib)base_attrib, (ralveto.db.AttribBase.FlagsEnum)flags0);
                                }
                            });

                            rule.indx = indx;
                            indx++;
                        }

                        rules.Add(rule);
                    }
                }
            }

            return (TreeModelResult.OK, rules);
        }


        /// <summary>
        /// Runs over regular instances in parallel, so MakeFirstObjectStates and FillTreeStates are
        /// called concurrently for different instances. Instances whose TryInitClashesData returns
        /// false get no tree states.
        /// </summary>
        private void ClashesPrepareTreeStatesForBroadPhase(int requiredNumObj)
        {
            System.Threading.Tasks.Parallel.ForEach(GetInstancesCadPartRegular(), (InstanceCadPartRegular inst) =>
            {
                if (inst.TryInitClashesData())
                {
                    // The pairs read each entity's first object (dbc.firstObjectStates), built once per connection.
                    Search.MakeFirstObjectStates(inst.dbc);
                    // The broad phase reads treeStates, filled from the instance's selected items for the test.
                    inst.clashesData.FillTreeStates();
                }
            });
        }
    }
}
