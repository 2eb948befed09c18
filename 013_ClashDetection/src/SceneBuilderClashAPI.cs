/*
 * Runs the narrow-phase clash test for one candidate pair through a native item. Open creates the
 * item, Exec or ExecPointCloud load side A into native slot 0 and side B into slot 1 and run it,
 * and Close releases it. For each side, assignTransform first sends the combined instance and
 * object rotation and offset to its slot, keeping the scale apart. That scale is then passed with
 * each fragment's mapped geometry. Fragments are paired one by one, and the search stops at the
 * first fragment pair that yields contacts or a duplicate signal. The static axis-swap matrices
 * exchange X and Z between Unity coordinates and the native frame.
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

public partial class SceneBuilder
{
    private partial class ClashNarrowPhaseItem
    {
        /// <summary>
        /// Must run before Exec or ExecPointCloud. A repeated call keeps the existing native item
        /// but still overwrites maxContacts.
        /// </summary>
        public void Open(int maxContacts)
        {
            nativeCreate(maxContacts);
        }

        /// <summary>
        /// Tests two regular objects. It returns true with pair.center set to the first contact of
        /// the first fragment pair that yields one. It returns false when either id is invalid or
        /// not regular, or when no fragment pair collides. dup becomes true only when duplicates
        /// are enabled and the native call returns a negative count.
        /// </summary>
        public bool Exec(int duplicatesOpt, ref ClashesPair pair, out bool dup)
        {
            // pair is passed by ref, so it is cleared first; a failed test then never leaves a
            // center from an earlier pair.
            pair.center = default;

            //init flags
            dup = false;

            if (!pair.objA.IsValid || !pair.objB.IsValid)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
                return false;
            }
            if (!THIS.GetObjRegularAccess(pair.objA, out ObjRegularAccess obj0))
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj0 not regular - skip");
                return false;
            }
            if (!THIS.GetObjRegularAccess(pair.objB, out ObjRegularAccess obj1))
            {
                Log.Write("ClashNarrowPhaseItem.Exec: obj1 not regular - skip");
                return false;
            }

            // Any positive option value enables the duplicate check.
            bool duplicates = duplicatesOpt > 0;

            bool res = false;

            ObjectMem obj = obj0.instanceCadPart.cadPart.getObject(pair.objA.IndxObj);
            // The returned scale is not part of the native transform; it is applied per fragment
            // through nativeAssignData.
            assignTransform(0, obj0.instanceCadPart.transform_collision, obj.matrix, out Vector3d matrixScale0);
            ObjectMem obj2 = obj1.instanceCadPart.cadPart.getObject(pair.objB.IndxObj);
            assignTransform(1, obj1.instanceCadPart.transform_collision, obj2.matrix, out Vector3d matrixScale1);

            for (int i = 0; i < obj.fragment_count && !res; ++i)
            {
                // An object's fragments form a contiguous range, e.g. fragment_index 10 and
                // fragment_count 3 read fragments 10, 11 and 12.
                FragmentMem fragment = obj0.instanceCadPart.cadPart.fragments[obj.fragment_index + i] as FragmentMem;
                // Each blob is mapped only inside the using block. A null map or a failed
                // assignment skips this fragment without ending the pair.
                using (FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(obj0.instanceCadPart.cadPart.getEntryFullFileName(fragment.def.storage.blob_index), null))
                {
                    if (fileMap != null && nativeAssignData(0, fileMap, fragment.def, in matrixScale0))
                    {
                        // Side B's fragments are assigned again for every fragment of side A,
                        // because slot 1 is overwritten on each pass.
                        for (int j = 0; j < obj2.fragment_count && !res; ++j)
                        {
                            FragmentMem fragment2 = obj1.instanceCadPart.cadPart.fragments[obj2.fragment_index + j] as FragmentMem;
                            using (FileMapManager.FileMap fileMap2 = THIS.fileMapManager.Use(obj1.instanceCadPart.cadPart.getEntryFullFileName(fragment2.def.storage.blob_index), null))
                            {
                                if (fileMap2 != null && nativeAssignData(1, fileMap2, fragment2.def, in matrixScale1))
                                {
                                    // A positive count means contacts, zero means none, and a
                                    // negative count is the duplicate signal handled below.
                                    int numContactPoints = nativeExec();
                                    if (numContactPoints > 0)
                                    {
                                        if (nativeGetResult(0, out ContactPoint point))
                                        {
                                            pair.center = point.worldPos0;
                                            return true;
                                        }

                                        // Contacts were reported but the first could not be read,
                                        // so the search moves on to the next fragment pair.
                                        res = false;
                                    }
                                    else if ((numContactPoints < 0) & duplicates)
                                    {
                                        // A negative count counts as a duplicate only when the
                                        // option is on. Otherwise it is ignored like zero and the
                                        // loops continue.
                                        dup = true;
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Tests objA as a point-cloud tree node against objB as a regular object. Unlike Exec, it
        /// reads every contact of the first fragment pair that hits. The first contact goes to
        /// pair.center and the rest are appended to pair.contacts.
        /// </summary>
        public bool ExecPointCloud(int duplicatesOpt, ref ClashesPair pair, out bool dup)
        {
            ObjID objIdPC = pair.objA;
            ObjID objIdRegular = pair.objB;

            pair.center = default;

            //init flags
            dup = false;

            if (!objIdPC.IsValid || !objIdRegular.IsValid)
            {
                Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
                return false;
            }
            if (!THIS.GetObjPointCloudAccess(objIdPC, out ObjPointCloudAccess objPC))
            {
                Log.Write("ClashNarrowPhaseItem.Exec: objIdPC not point cloud - skip");
                return false;
            }
            if (!THIS.GetObjRegularAccess(objIdRegular, out ObjRegularAccess objRegular))
            {
                Log.Write("ClashNarrowPhaseItem.Exec: objIdRegular not regular - skip");
                return false;
            }

            bool duplicates = duplicatesOpt > 0;
            bool res = false;

            PointCloudTree.Node leafNodeA = objPC.instanceCadPart.cadPart.tree.nodes[objIdPC.IndxObj];

            // Example: a highlight level of 5 and a node Level of 2 give leafLevel 3 and pcLevel
            // 2. A root node gives pcLevel 5, and negative differences clamp to 0.
            int leafLevel = leafNodeA.IsRoot ? 0 : leafNodeA.Level + 1;
            int highlightLevel = objPC.instanceCadPart.GetHighlightLevel() - leafLevel;
            if (highlightLevel < 0)
            {
                highlightLevel = 0;
            }
            int pcLevel = highlightLevel;

            // The node's box bounds are passed along with each fragment of the node.
            objPC.instanceCadPart.cadPart.tree.getNodeAABB(leafNodeA, out Vector3 infoCenterMin, out Vector3 infoCenterMax);

            Matrix4x4 identityM = Matrix4x4.identity;
            // A point-cloud node has no per-object matrix, so identity is combined with the
            // instance transform.
            assignTransform(0, objPC.instanceCadPart.transform_collision, identityM, out Vector3d matrixScale);
            ObjectMem obj = objRegular.instanceCadPart.cadPart.getObject(objIdRegular.IndxObj);
            assignTransform(1, objRegular.instanceCadPart.transform_collision, obj.matrix, out Vector3d matrixScale1);

            List<vim.PointCloudJS.PointAttribute> scaleAttributes = objPC.instanceCadPart.cadPart.sceneDef.point_cloud_js.pointAttributes;

            // Gives the size in bytes of one point record, taken from the scene's attribute list.
            // Position, color and intensity together give 12 + 4 + 2 = 18. Any other attribute
            // throws.
            int byteSize = 0;
            foreach (vim.PointCloudJS.PointAttribute pointAttribute in scaleAttributes)
            {
                switch (pointAttribute)
                {
                    case vim.PointCloudJS.PointAttribute.POSITION_CARTESIAN:
                        byteSize += 4 * 3;
                        break;

                    case vim.PointCloudJS.PointAttribute.COLOR_PACKED:
                        byteSize += 4;
                        break;

                    case vim.PointCloudJS.PointAttribute.INTENSITY:
                        byteSize += 2;
                        break;

                    default:
                        throw new Exception(String.Format("Unknown fragment PointAttribute {0}", pointAttribute));
                }
            }

            // The point size is divided by the instance's largest absolute scale component, e.g. a
            // scale of (2, 2, 1) halves it. A zero scale leaves it unchanged.
            float screenPointSize = SettingsService.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;

            {
                Vector3 ls = objPC.instanceCadPart.matrix.lossyScale;

                float ms = Extension.MaxAbs(ls);

                if (ms > 0)
                {
                    screenPointSize /= ms;
                }
            }

            // Keeps the debug pair log to one line per call.
            bool printedPair = false;

            for (uint px = 0; px < leafNodeA.FragmentCount && !res; ++px)
            {
                FragmentPointCloud fragment = objPC.instanceCadPart.cadPart.fragments[(int)leafNodeA.FragmentIndex + (int)px] as FragmentPointCloud;

                using (FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(objPC.instanceCadPart.cadPart.getEntryFullFileName(fragment.def.storage.blob_index), null))
                {
                    if (fileMap == null)
                    {
                        // A missing point-cloud file ends the whole test with the current result,
                        // rather than skipping only this fragment.
                        return res;
                    }

                    if (nativeAssignPCData(0, fileMap, fragment, in infoCenterMin, in infoCenterMax, byteSize, screenPointSize,
                                           objPC.instanceCadPart.cadPart.tree.scale, in matrixScale, pcLevel))
                    {
                        for (int i = 0; i < obj.fragment_count && !res; ++i)
                        {
                            FragmentMem fragment2 = objRegular.instanceCadPart.cadPart.fragments[obj.fragment_index + i] as FragmentMem;
                            using (FileMapManager.FileMap fileMap2 = THIS.fileMapManager.Use(objRegular.instanceCadPart.cadPart.getEntryFullFileName(fragment2.def.storage.blob_index), null))
                            {
                                if (fileMap2 != null && nativeAssignData(1, fileMap2, fragment2.def, in matrixScale1))
                                {
                                    int numContactPoints = nativeExec();

                                    if (numContactPoints > 0)
                                    {
                                        if (!printedPair)
                                        {
                                            Log.Write(GlobalConfig.LogFlag.Debug, $"pair: {pair}");
                                            printedPair = true;
                                        }

                                        for (int k = 0; k < numContactPoints; k++)
                                        {
                                            if (nativeGetResult(k, out ContactPoint point))
                                            {
                                                res = true;
                                                Log.Write(GlobalConfig.LogFlag.Debug, $"  {k}: point.worldPos0={point.worldPos0}");

                                                // The first contact overwrites center. The list for
                                                // later contacts is created only when a second
                                                // contact needs it.
                                                if (k == 0)
                                                    pair.center = point.worldPos0;
                                                else
                                                {
                                                    pair.contacts ??= new List<vim.Vector3d>();

                                                    pair.contacts.Add(point.worldPos0);
                                                }
                                            }
                                        }

                                        // Returns as soon as the pair holds at least maxContacts
                                        // contacts, the same limit the native item was created
                                        // with.
                                        if (pair.NumContacts >= maxContacts)
                                            return res;
                                    }
                                    else if ((numContactPoints < 0) & duplicates)
                                    {
                                        dup = true;
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Releases the native item. A second call does nothing.
        /// </summary>
        public void Close()
        {
            nativeClose();
        }

        /// <summary>
        /// Handle to the native item. IntPtr.Zero means it has not been created yet or was already
        /// deleted.
        /// </summary>
        private IntPtr nativeItem;

        /// <summary>
        /// Shared by all items and filled once by InitToBulletCS. Until then both hold zero
        /// matrices.
        /// </summary>
        private static Matrix4x4 matToBulletCS;
        private static ralveto.Matrix4x4d matToBulletCS_d;

        private void nativeCreate(int maxContacts)
        {
            this.maxContacts = maxContacts;
            if (this.nativeItem == IntPtr.Zero)
            {
                CD_NarrowFlags opts = cdNarrowPhaseFlags;

                nativeItem = ClashDetectNarrowPhaseItemNew(useQuat, (int)opts, maxContacts);
            }
        }

        private void nativeClose()
        {
            if (this.nativeItem != IntPtr.Zero)
            {
                ClashDetectNarrowPhaseItemDelete(this.nativeItem);
                this.nativeItem = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the native contact count, read as in Exec: positive for contacts, zero for none,
        /// negative for a duplicate.
        /// </summary>
        private int nativeExec()
        {
            return ClashDetectNarrowPhaseItemExec(this.nativeItem);
        }


        /// <summary>
        /// Maps a direction from the native frame back to Unity through the inverse of the axis
        /// swap. useMatrix_d selects the double-precision path. The swap is its own inverse, so (1,
        /// 2, 3) becomes (3, 2, 1).
        /// </summary>
        private Vector3d FromBTtoUnityCS(double x, double y, double z)
        {
            if (useMatrix_d)
            {
                ralveto.Matrix4x4d m = GetMatToBulletCS_d();
                return m.ToTransform().TransformVectorInv(new Vector3d(x, y, z));
            }
            else
            {
                Matrix4x4 m = GetMatToBulletCS();
                Vector3 v = m.inverse.MultiplyVector(new Vector3((float)x, (float)y, (float)z));
                return new Vector3d(v.x, v.y, v.z);
            }
        }

        /// <summary>
        /// Must run before items convert coordinates; the flag turns later calls into no-ops. The
        /// rows (0,0,1), (0,1,0) and (1,0,0) exchange X and Z, e.g. (1, 2, 3) becomes (3, 2, 1).
        /// </summary>
        public static void InitToBulletCS()
        {
            if (!toBulletCS_inited)
            {
                toBulletCS_inited = true;
                matToBulletCS = Matrix4x4.identity;
                matToBulletCS.SetRow(0, new Vector3(0, 0, 1));
                matToBulletCS.SetRow(1, new Vector3(0, 1, 0));
                matToBulletCS.SetRow(2, new Vector3(1, 0, 0));

                matToBulletCS_d = ralveto.Matrix4x4d.identity;
                matToBulletCS_d.SetBasisX(0, 0, 1);
                matToBulletCS_d.SetBasisY(0, 1, 0);
                matToBulletCS_d.SetBasisZ(1, 0, 0);
            }
        }

        private Matrix4x4 GetMatToBulletCS()
        {
            return matToBulletCS;
        }

        private ralveto.Matrix4x4d GetMatToBulletCS_d()
        {
            return matToBulletCS_d;
        }

        /// <summary>
        /// Copies only the three 3x3 columns into a float matrix. The fourth row and column stay as
        /// in identity, so translation is dropped; assignTransform passes the offset separately.
        /// </summary>
        private static Matrix4x4 ToUnityRotate(ralveto.Matrix4x4d m)
        {
            Vector3 toV3(ralveto.Vector4d v)
            {
                return new Vector3((float)v.x, (float)v.y, (float)v.z);
            }
            Matrix4x4 res = Matrix4x4.identity;  // initial value for fictive 4d coord
            res.SetColumn(0, toV3(m.GetColumn(0)));
            res.SetColumn(1, toV3(m.GetColumn(1)));
            res.SetColumn(2, toV3(m.GetColumn(2)));
            return res;
        }

        /// <summary>
        /// Multiplies the instance collision transform by the object matrix and splits off the
        /// scale for the caller. Only the rotation and offset go to native slot indx. useMatrix_d
        /// chooses double precision; the other path multiplies in single precision.
        /// </summary>
        private void assignTransform(int indx, Transform_d linkTransform, Matrix4x4 objMatrix, out Vector3d matrixScale)
        {
            if (useMatrix_d)
            {
                {
                    ralveto.Matrix4x4d m2a_d = linkTransform.ToMatrix4x4d();
                    ralveto.Matrix4x4d o2m_d = new ralveto.Matrix4x4d(objMatrix);
                    ralveto.Matrix4x4d res_d = ralveto.Matrix4x4d.Mul(m2a_d, o2m_d);
                    Extension.SplitRotScale(in res_d, out ralveto.Matrix4x4d resRot, out matrixScale);
                    Matrix4x4 imrot = ToUnityRotate(resRot);
                    // The offset is read from the rotation part after the split, so it keeps the
                    // combined translation.
                    Vector3d fullOffset = resRot.Position;
                    nativeAssignTransform(indx, imrot, fullOffset.x, fullOffset.y, fullOffset.z);
                }
            }
            else
            {
                Matrix4x4 m2a = linkTransform.toUnity2();
                Matrix4x4 o2m = objMatrix;
                Matrix4x4 result = m2a * o2m;
                Extension.SplitRotScale(result, out Matrix4x4 resRot, out matrixScale);
                Vector3 fullOffset = SteamVR_Utils.GetPosition(resRot);
                nativeAssignTransform(indx, resRot, fullOffset.x, fullOffset.y, fullOffset.z);
            }
        }
    }
}
