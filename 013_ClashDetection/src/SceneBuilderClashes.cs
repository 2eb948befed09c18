/*
 * Provides the setup side of clash detection. Cad wraps a project model with its matrices and
 * property database. ClashesPairRules holds a test's settings and normalizes its tolerance and
 * test type. The FindPairsProcess constructor turns those rules into a tolerance vector and
 * transforms relating the two instances. ClashesData.FindPairs builds a process through a
 * subclass, runs Exec, and adds the elapsed time and pair count to the progress stats.
 * Narrow-phase tests use one native item per process, created on the first test and closed when
 * Exec ends. ClashesSortedPair supplies order-independent keys for the processed-pair sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using amazon.lib;
using Evvirel.Clashes;
using UnityEngine;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public partial class SceneBuilder
{
    /// <summary>
    /// Joins a project cad to its display name, matrices, property connection and parts. OpenProps
    /// must succeed before the properties are used, and CloseProps releases the connection.
    /// </summary>
    private class Cad
    {
        public ralveto.Project.Cad prj_cad;
        public string Name;
        public Transform_d model_matrix_d;
        internal ralveto.Matrix4 north_rotation;
        public DBConnection dbc;
        public EntitiesFactoryCad model;
        private SceneBuilder THIS;

        public Matrix4x4 matrix
        {
            // Returns identity when the project cad has no matrix.
            get
            {
                Transform_d m = matrix_d;
                if (m is null)
                {
                    return Matrix4x4.identity;
                }
                return m.toUnity2();
            }
        }

        private Transform_d matrix_d => prj_cad.matrix_d;

        private Transform_d user_matrix_d => prj_cad.user_matrix_d;

        internal Transform_d CombinedMatrix => prj_cad.CombinedMatrix;

        /// <summary>
        /// Both transforms are rebuilt on every access from the model matrix and north rotation.
        /// transform adds the combined matrix, while userTransform adds the user matrix.
        /// </summary>
        public Transform_d transform =>
            new Transform_d(InstanceCadPart.makeMatrix(model_matrix_d, CombinedMatrix, Transform_d.CreateIdentity(), north_rotation), true, false);

        public Transform_d userTransform =>
            new Transform_d(InstanceCadPart.makeMatrix(model_matrix_d, user_matrix_d, Transform_d.CreateIdentity(), north_rotation), true, false);

        /// <summary>
        /// Updates the cad matrix and the user matrix from one unit transform, so both transforms
        /// reflect the same units.
        /// </summary>
        internal void UpdateUserAndCadMatrix(EntityID entity)
        {
            UnitTransform unitTransform = SceneProps.Instance.GetUnitTransform(entity);
            prj_cad.UpdateCadMatrix(unitTransform);
            prj_cad.UpdateUserMatrix(unitTransform);
        }

        /// <summary>
        /// Returns the length of the transformed unit X axis, e.g. a uniform scale of 2.5 gives
        /// 2.5, and a missing user matrix gives 1. Only the X axis is measured.
        /// </summary>
        internal double GetUserScale()
        {
            if (user_matrix_d is null)
            {
                return 1;
            }
            return user_matrix_d.TransformVector(new Vector3d(1, 0, 0)).Lengh();
        }

        /// <summary>
        /// A second call does nothing, because dbc is set to null.
        /// </summary>
        public void CloseProps()
        {
            if (!(dbc is null))
            {
                dbc.Dispose();
                dbc = null;
            }
        }

        /// <summary>
        /// prj_cad is stored and its matrices are initialized even when this returns false. The
        /// name is the last path element. It returns false without a link hierarchy or when the
        /// database cannot be opened. On success, ownerObject points the connection back to this
        /// wrapper.
        /// </summary>
        public bool OpenProps(ralveto.Project.Cad prj_cad)
        {
            this.prj_cad = prj_cad;
            ralveto.Project.Document document = prj_cad;
            Name = document.path[document.path.Count - 1];
            prj_cad.InitMatrices();
            if (prj_cad.link is null || !prj_cad.link.HasHierarchy)
            {
                Log.Write("Open cad '{0}': ignored without link hierarchy", Name);
                return false;
            }
            if (!DBConnection.Open(document, SQLiteIcu.ActionInit, false, out dbc).IsOk || dbc is null)
            {
                Log.Write("Open cad '{0}': ignored without properties", Name);
                return false;
            }
            dbc.ownerObject = this;
            return true;
        }

        /// <summary>
        /// Loads every part before any instance.
        /// </summary>
        public void Load()
        {
            foreach (CadPart cadPart in cadParts)
            {
                cadPart.Load();
            }
            foreach (InstanceCadPart instanceCadPart in instanceCadParts)
            {
                instanceCadPart.Load();
            }
        }

        public List<CadPart> cadParts = new List<CadPart>();
        public List<InstanceCadPart> instanceCadParts = new List<InstanceCadPart>();

        public Cad(SceneBuilder THIS)
        {
            this.THIS = THIS;
        }
    }

    /// <summary>
    /// Serves as a pair key whose value does not depend on order. The constructor sorts by factory
    /// id, then by in-factory id. Example: (5,7,3,2) is stored as A=(3,2), B=(5,7), and (4,9,4,1)
    /// as (4,1,4,9).
    /// </summary>
    private struct ClashesSortedPair : IEquatable<ClashesSortedPair>
    {
        public int ItemAFactoryId;
        public int ItemAInFactoryId;
        public int ItemBFactoryId;
        public int ItemBInFactoryId;

        public bool Equals(ClashesSortedPair other)
        {
            return other.ItemAFactoryId == ItemAFactoryId &&
                   other.ItemAInFactoryId == ItemAInFactoryId &&
                   other.ItemBFactoryId == ItemBFactoryId &&
                   other.ItemBInFactoryId == ItemBInFactoryId;
        }

        /// <summary>
        /// Uses FNV-1 style mixing over the four ints: start from the 32-bit offset basis, then
        /// multiply by the FNV prime and XOR each field. unchecked lets the products wrap on
        /// overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = (int)2166136261;
                hash = (hash * 16777619) ^ ItemAFactoryId;
                hash = (hash * 16777619) ^ ItemAInFactoryId;
                hash = (hash * 16777619) ^ ItemBFactoryId;
                hash = (hash * 16777619) ^ ItemBInFactoryId;
                return hash;
            }
        }

        public ClashesSortedPair(int itemAFactoryId, int itemAInFactoryId, int itemBFactoryId, int itemBInFactoryId)
        {
            if (itemAFactoryId == itemBFactoryId)
            {
                ItemAFactoryId = ItemBFactoryId = itemAFactoryId;
                if (itemAInFactoryId < itemBInFactoryId)
                {
                    ItemAInFactoryId = itemAInFactoryId;
                    ItemBInFactoryId = itemBInFactoryId;
                }
                else
                {
                    ItemAInFactoryId = itemBInFactoryId;
                    ItemBInFactoryId = itemAInFactoryId;
                }
            }
            else if (itemAFactoryId < itemBFactoryId)
            {
                ItemAFactoryId = itemAFactoryId;
                ItemAInFactoryId = itemAInFactoryId;
                ItemBFactoryId = itemBFactoryId;
                ItemBInFactoryId = itemBInFactoryId;
            }
            else
            {
                ItemAFactoryId = itemBFactoryId;
                ItemAInFactoryId = itemBInFactoryId;
                ItemBFactoryId = itemAFactoryId;
                ItemBInFactoryId = itemAInFactoryId;
            }
        }
    }

    /// <summary>
    /// Holds one test's settings. Validate normalizes them before use.
    /// </summary>
    private struct ClashesPairRules
    {
        public bool IsCollideInFirstObject;
        public bool IsCollideAsFirstObject;
        public Vector3 Tolerance;
        public int TestType;
        public bool NotCollideInSameModel;
        public List<ClashesBothSearchSetIgnoreRule> BothSearchSetIgnoreRules;
        public List<ClashesBothPropertyIgnoreRule> BothPropertyIgnoreRules;
        public int MaxCollectCloudContacts;
        internal TestRuleFlags optTestTypeFlags;
        internal int RequireNumObjects;

        private const int TestTypeMask = 0xFFFF;

        /// <summary>
        /// Packs the test type into the low 16 bits and the option above them, e.g. type 2 with
        /// option 1 gives 2 | 65536 = 65538. A type above 0xFFFF is logged and masked down.
        /// </summary>
        internal static int CombineOpts(int testType, int optFindDuplicates)
        {
            if (testType > TestTypeMask)
            {
                UnityEngine.Debug.LogError($"TestType value ({testType}) must be less than 65536");
                testType &= TestTypeMask;
            }
            return testType | (optFindDuplicates << 16);
        }

        public void Validate()
        {
            switch ((TestTypeEnum)TestType)
            {
                case TestTypeEnum.Hard:
                    break;

                // Only |x| is used, as a uniform tolerance. A zero tolerance turns the test into
                // Hard.
                case TestTypeEnum.Between:
                case TestTypeEnum.Clearance:
                {
                    float tol = Mathf.Abs(Tolerance.x);
                    if (tol == 0)
                    {
                        Tolerance = default;
                        TestType = (int)TestTypeEnum.Hard;
                    }
                    else
                    {
                        Tolerance = new Vector3(tol, tol, tol);
                    }
                    break;
                }

                // x gives the horizontal X/Z tolerance and y the vertical one, e.g. x = -0.1 and y
                // = 0.3 give (0.1, 0.3, 0.1). Equal values fall back to the non-absolute type with
                // a uniform tolerance. Both zero become Hard.
                case TestTypeEnum.AbsoluteBetween:
                case TestTypeEnum.AbsoluteClearance:
                {
                    float tolXZ = Mathf.Abs(Tolerance.x);
                    float tolY = Mathf.Abs(Tolerance.y);
                    if (tolXZ == 0 && tolY == 0)
                    {
                        Tolerance = default;
                        TestType = (int)TestTypeEnum.Hard;
                    }
                    else if (tolXZ == tolY)
                    {
                        Tolerance = new Vector3(tolXZ, tolXZ, tolXZ);
                        TestType = TestType == (int)TestTypeEnum.AbsoluteBetween
                            ? (int)TestTypeEnum.Between
                            : (int)TestTypeEnum.Clearance;
                    }
                    else
                    {
                        Tolerance = new Vector3(tolXZ, tolY, tolXZ);
                    }
                    break;
                }

                // The vertical types are kept even when the tolerance is zero.
                case TestTypeEnum.Vertical:
                case TestTypeEnum.AbsoluteVertical:
                {
                    float tol = Mathf.Abs(Tolerance.x);
                    Tolerance = tol == 0 ? default : new Vector3(tol, tol, tol);
                    break;
                }

                // An unknown type falls back to Hard with no tolerance.
                default:
                    Tolerance = default;
                    TestType = (int)TestTypeEnum.Hard;
                    break;
            }

            // The object count applies only when its flag is set.
            if (!optTestTypeFlags.HasFlag(TestRuleFlags.RequireNumObjects))
            {
                RequireNumObjects = 0;
            }
        }
    }

    private abstract class ClashesData
    {
        public abstract InstanceCadPart InstanceCadPart { get; }

        internal abstract FindPairsProcess CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB, ClashesPairRules rules, ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum);

        /// <summary>
        /// Returns the number of pairs the process reports, after adding its time and that count to
        /// progress.stats.
        /// </summary>
        public int FindPairs(InstanceCadPartRegular instOther, ClashesPairRules rules, DBConnection.UserCancelState userCancelState, Func<ClashesPair, bool> accum, ClashesAPI.ProgressData progress)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            int numPairs = CreateFindPairsProcess(InstanceCadPart, instOther, rules, progress, accum).Exec(userCancelState);
            stopwatch.Stop();
            progress.stats.debugClashingElapsed += stopwatch.ElapsedMilliseconds;
            progress.stats.debugClashesFound += numPairs;
            return numPairs;
        }

        /// <summary>
        /// Base search between instance A and regular instance B. Subclasses walk the trees in
        /// findPairs and test candidates through narrowPhaseExec.
        /// </summary>
        internal abstract class FindPairsProcess
        {
            protected InstanceCadPartRegular instB;
            protected ArrayStates[] treeStatesB;

            /// <summary>
            /// The keys are order-independent, so a pair met as (A,B) or as (B,A) maps to the same
            /// entry.
            /// </summary>
            protected HashSet<ClashesSortedPair> processedObj = new HashSet<ClashesSortedPair>();
            protected HashSet<ClashesSortedPair> processedGeometry = new HashSet<ClashesSortedPair>();
            protected HashSet<ClashesSortedPair> processedFirstObject = new HashSet<ClashesSortedPair>();
            protected ClashesPairRules rules;
            protected Func<ClashesPair, bool> accum;

            protected QuantizedBvh treeB;
            protected readonly bool isThis;
            protected Matrix4x4 mB2A;
            protected Matrix4x4 mB2A_ABS;
            protected Matrix4x4 mA_ABS;
            protected Matrix4x4 mB_ABS;
            protected Vector3 tolerance;
            protected ClashNarrowPhaseItem narrowPhaseItem;
            protected DBConnection.UserCancelState userCancelState;
            protected ClashesAPI.ProgressData progress;

            protected int maxContacts;

            protected int dbgNumClashes;
            protected int dbgNumDuplicates;
            protected int dbgTestNum;

            protected abstract bool NarrowPhaseItemExec(ClashNarrowPhaseItem narrowPhaseItem, int duplicatesOpt, ref ClashesPair pair, out bool dup);

            protected abstract int findPairs(int idxA, int idxB, double progressStep);

            /// <summary>
            /// Creates the native item once per process. The tolerance and packed type from the
            /// first call stay in force for later tests.
            /// </summary>
            private void narrowPhaseInit(in Vector3 tolerance, int testType)
            {
                if (this.narrowPhaseItem == null)
                {
                    this.narrowPhaseItem = new ClashNarrowPhaseItem();
                    this.narrowPhaseItem.Open(maxContacts);
                    this.narrowPhaseItem.nativeAssignParams(in tolerance, testType);
                }
            }

            /// <summary>
            /// Runs one narrow test and counts duplicates and clashes for the debug logs. The whole
            /// flags value is passed as the duplicate option, and Exec only checks that it is
            /// positive.
            /// </summary>
            protected bool narrowPhaseExec(ref ClashesPair pair)
            {
                narrowPhaseInit(rules.Tolerance, ClashesPairRules.CombineOpts(rules.TestType, (int)rules.optTestTypeFlags));

                bool res = NarrowPhaseItemExec(narrowPhaseItem, (int)rules.optTestTypeFlags, ref pair, out bool dup);
                if (dup)
                {
                    dbgNumDuplicates++;
                    Log.Write(GlobalConfig.LogFlag.Debug, $"{dbgTestNum}: duplicated: '{pair.Name}' A={pair.objA.IndxInstanceCadPart}.{pair.objA.IndxObj}, B={pair.objB.IndxInstanceCadPart}.{pair.objB.IndxObj}");
                }
                if (res)
                {
                    Log.Write(GlobalConfig.LogFlag.Debug, $"{dbgTestNum}: clash: '{pair.Name}' A={pair.objA.IndxInstanceCadPart}.{pair.objA.IndxObj}, B={pair.objB.IndxInstanceCadPart}.{pair.objB.IndxObj}");
                    dbgNumClashes++;
                }

                dbgTestNum++;

                return res;
            }

            protected FindPairsProcess(InstanceCadPart instA, InstanceCadPart instB, ClashesPairRules rules, ClashesAPI.ProgressData progress, Func<ClashesPair, bool> accum)
            {
                dbgNumClashes = dbgNumDuplicates = dbgTestNum = 0;

                // B is read as InstanceCadPartRegular, and its tree states and tree are taken from
                // it.
                this.instB = instB as InstanceCadPartRegular;
                treeStatesB = this.instB.clashesData.treeStates;
                // True for a self-test of one instance. In that case no relative transform is
                // built.
                isThis = object.ReferenceEquals(instA, instB);

                // Holds the inverse of A's collision transform, with an absolute-value copy made
                // below.
                ralveto.Matrix4 mA2O = instA.transform_collision.ToMatrix4().inverse();
                Matrix4x4 mA2O_ABS = mA2O.toUnity2();
                {
                    TestTypeEnum testType = (TestTypeEnum)rules.TestType;
                    switch (testType)
                    {
                        case TestTypeEnum.Vertical:
                        case TestTypeEnum.AbsoluteVertical:
                            // Vertical tests keep only |y|, as the vector (0, -|y|, 0).
                            tolerance = new Vector3(0, Math.Abs(rules.Tolerance.y), 0);
                            tolerance *= -1;
                            break;
                        default:
                            tolerance = new Vector3(Math.Abs(rules.Tolerance.x), Math.Abs(rules.Tolerance.y), Math.Abs(rules.Tolerance.z));

                            // The 3x3 part, taken in absolute value and padded by ZERO_TOLERANCE,
                            // maps box extents to extents that enclose the rotated box. Example: a
                            // 45° turn about Y maps (1, 0, 1) to about (1.41, 0, 1.41) plus the
                            // padding.
                            for (int i=0; i<3; i++)
                            for (int j=0; j<3; j++)
                                mA2O_ABS[i,j] = ZERO_TOLERANCE + Mathf.Abs(mA2O_ABS[i,j]);

                            tolerance = mA2O_ABS.MultiplyVector(tolerance);

                            // Between types negate the tolerance, while Clearance types keep it
                            // positive.
                            if (rules.TestType == (int)TestTypeEnum.Between ||
                                rules.TestType == (int)TestTypeEnum.AbsoluteBetween)
                            {
                                tolerance *= -1;
                            }

                            break;
                    }
                }

                if (isThis)
                {
                    // A self-test leaves mB2A, mB2A_ABS, mA_ABS and mB_ABS at their zero defaults.
                    this.mB2A     = default;
                    this.mB2A_ABS = default;
                }
                else
                {
                    ralveto.Matrix4 mB2O = instB.transform_collision.ToMatrix4();
                    ralveto.Matrix4 mB2A = mB2O * mA2O;   // Matrix4 composes row vectors: the first on the left

                    this.mB2A = mB2A.toUnity2();
                    this.mB2A_ABS = this.mB2A;

                    // mB2A_ABS follows the same absolute-value and padding rule as above, for
                    // boxes moved from B into A.
                    for (int i=0; i<3; i++)
                    for (int j=0; j<3; j++)
                        this.mB2A_ABS[i,j] = ZERO_TOLERANCE + Mathf.Abs(this.mB2A_ABS[i,j]);

                    var mA2O2 = instA.transform_collision.ToMatrix4();

                    this.mA_ABS = mA2O2.toUnity2();
                    for (int i=0; i<3; i++)
                    for (int j=0; j<3; j++)
                        this.mA_ABS[i,j] = ZERO_TOLERANCE + Mathf.Abs(this.mA_ABS[i,j]);

                    this.mB_ABS = mB2O.toUnity2();
                    for (int i=0; i<3; i++)
                    for (int j=0; j<3; j++)
                        this.mB_ABS[i,j] = ZERO_TOLERANCE + Mathf.Abs(this.mB_ABS[i,j]);
                }

                this.rules = rules;
                this.progress = progress;
                this.accum = accum;
                treeB = this.instB.cadPart.tree;

                // The native item is created on the first narrowPhaseExec.
                narrowPhaseItem = null;
                userCancelState = null;
            }

            /// <summary>
            /// Runs the search from index 0 of both sides over the whole progress range of 1.
            /// Afterwards it closes the native item if any test created it.
            /// </summary>
            public int Exec(DBConnection.UserCancelState userCancelState)
            {
                this.userCancelState = userCancelState;

                int numRes = findPairs(0, 0, 1);

                narrowPhaseItem?.Close();

                return numRes;
            }
        }
    }
}
