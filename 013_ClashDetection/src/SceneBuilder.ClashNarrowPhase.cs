/*
 * Runs narrow-phase clash tests between two scene objects through a native session, and provides
 * the containers and resource managers that geometry loading uses. ClashNarrowPhaseItem opens a
 * native test, loads both objects' transforms and mapped geometry into slots 0 and 1, runs the
 * test and copies back contact points. ClashesPair holds one found clash, merges contacts into it
 * and resolves its entity IDs and display name. CycleBuf wraps a native allocator for fragment and
 * texture buffers behind a static lock. CycleList and CycleListStruct are growable circular
 * deques, and FileMapManager caches file mappings in most-recently-used order, unmapping idle ones
 * when a count or byte limit is exceeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using amazon.lib;
using static ralveto.Project.Props5;
using vim;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
	private partial class ClashNarrowPhaseItem
	{
		private int maxContacts = 1;

		private static bool useQuat = false;

		private static bool useMatrix_d = true;

		private static bool toBulletCS_inited = false;

		private static object dbgTransformLocker = new object();

		/// <summary>
		/// One contact from the native test. distance, the world positions and the triangle indices
		/// come from nativeGetResult. tri0 and tri1 are filled only by TestExec, with world-space
		/// corners, and stay null when the triangle lookup fails and in the point-cloud test.
		/// </summary>
		public struct ContactPoint
		{
			public double distance;

			public vim.Vector3d worldPos0;

			public vim.Vector3d worldPos1;

			public int triIndex0;

			public int triIndex1;

			public Vector3[] tri0;

			public Vector3[] tri1;
		}

		/// <summary>
		/// Returns true only when both objects' geometry was mapped, assigned and tested.
		/// contactPoints is never null and stays empty when the method returns early on an invalid
		/// object or one that is not regular.
		/// </summary>
		public bool TestExec(in Vector3 tolerance, int testType, ObjID objId0, ObjID objId1, out List<ContactPoint> contactPoints)
		{
			contactPoints = new List<ContactPoint>();
			if (!objId0.IsValid || !objId1.IsValid)
			{
				Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
				return false;
			}
			if (!THIS.GetObjRegularAccess(objId0, out var access0))
			{
				Log.Write("ClashNarrowPhaseItem.Exec: obj0 not regular - skip");
				return false;
			}
			if (!THIS.GetObjRegularAccess(objId1, out var access1))
			{
				Log.Write("ClashNarrowPhaseItem.Exec: obj1 not regular - skip");
				return false;
			}
			bool executed = false;
			// The native calls run in this order: init, create, params, both transforms, both data
			// slots, exec, then results. nativeClose at the end runs on every path past this
			// point, including failed loads, so the session opened here is always closed.
			THIS.clashDetectInit();
			nativeCreate(-1);
			nativeAssignParams(in tolerance, testType);
			ObjectMem objectMem = access0.instanceCadPart.cadPart.getObject(objId0.IndxObj);
			vim.Vector3d leftPos;
			// Slot 0 gets the left object. assignTransform also yields leftPos, which is passed
			// later with the same object's data so that the native side pairs the position with
			// that object.
			assignTransform(0, access0.instanceCadPart.transform_collision, objectMem.matrix, out leftPos);
			Log.Write(objectMem.matrix.ToString("f6"));
			ObjectMem objectMem2 = access1.instanceCadPart.cadPart.getObject(objId1.IndxObj);
			vim.Vector3d rightPos;
			assignTransform(1, access1.instanceCadPart.transform_collision, objectMem2.matrix, out rightPos);
			Log.Write(objectMem2.matrix.ToString("f6"));
			FragmentMem fragmentMem = access0.instanceCadPart.cadPart.fragments[objectMem.fragment_index] as FragmentMem;
			// Use returns null when the mapping fails. Each map obtained here is released with
			// UnUse(false) after the test: the inner map first, then the outer one.
			FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(access0.instanceCadPart.cadPart.getEntryFullFileName(fragmentMem.def.storage.blob_index));
			if (fileMap != null)
			{
				if (nativeAssignData(0, fileMap, fragmentMem.def, in leftPos))
				{
					FragmentMem fragmentMem2 = access1.instanceCadPart.cadPart.fragments[objectMem2.fragment_index] as FragmentMem;
					FileMapManager.FileMap fileMap2 = THIS.fileMapManager.Use(access1.instanceCadPart.cadPart.getEntryFullFileName(fragmentMem2.def.storage.blob_index));
					if (fileMap2 != null)
					{
						if (nativeAssignData(1, fileMap2, fragmentMem2.def, in rightPos))
						{
							// nativeExec returns the number of contacts, and each is fetched by
							// index. Entries whose nativeGetResult fails are skipped, so the list
							// can be shorter than contactsCount.
							int contactsCount = nativeExec();
							Matrix4x4 objMatrix0 = objectMem.matrix;
							Matrix4x4 collisionMatrix0 = access0.instanceCadPart.transform_collision.toUnity2();
							Matrix4x4 objMatrix1 = objectMem2.matrix;
							Matrix4x4 collisionMatrix1 = access1.instanceCadPart.transform_collision.toUnity2();
							for (int i = 0; i < contactsCount; i++)
							{
								if (nativeGetResult(i, out var item))
								{
									// A single intd is reused for both lookups, because
									// GetTriangle overwrites it through ref.
									IntersectData intd = default(IntersectData);
									if (fragmentMem.GetTriangle(item.triIndex0, fileMap, ref intd))
									{
										// Corners are first moved by the object matrix into part
										// space, then by the part's collision transform into world
										// space. Matrix products do not commute in general, so
										// these two steps must stay in this order.
										item.tri0 = new Vector3[3]
										{
											objMatrix0.MultiplyPoint(intd.vert0),
											objMatrix0.MultiplyPoint(intd.vert1),
											objMatrix0.MultiplyPoint(intd.vert2)
										};
										item.tri0[0] = collisionMatrix0.MultiplyPoint(item.tri0[0]);
										item.tri0[1] = collisionMatrix0.MultiplyPoint(item.tri0[1]);
										item.tri0[2] = collisionMatrix0.MultiplyPoint(item.tri0[2]);
									}
									if (fragmentMem2.GetTriangle(item.triIndex1, fileMap2, ref intd))
									{
										item.tri1 = new Vector3[3]
										{
											objMatrix1.MultiplyPoint(intd.vert0),
											objMatrix1.MultiplyPoint(intd.vert1),
											objMatrix1.MultiplyPoint(intd.vert2)
										};
										item.tri1[0] = collisionMatrix1.MultiplyPoint(item.tri1[0]);
										item.tri1[1] = collisionMatrix1.MultiplyPoint(item.tri1[1]);
										item.tri1[2] = collisionMatrix1.MultiplyPoint(item.tri1[2]);
									}
									contactPoints.Add(item);
								}
							}
							executed = true;
						}
						fileMap2.UnUse(false);
					}
				}
				fileMap.UnUse(false);
			}
			nativeClose();
			return executed;
		}

		/// <summary>
		/// The point cloud goes into slot 0 and the regular object into slot 1, so rightPos belongs
		/// to slot 0 here. Contacts come back without triangle corners.
		/// </summary>
		public bool TestExecPointCloud(in Vector3 tolerance, int testType, ObjID objIdPC, ObjID objIdRegular, out List<ContactPoint> contactPoints, bool printMatrices)
		{
			contactPoints = new List<ContactPoint>();
			if (!objIdPC.IsValid || !objIdRegular.IsValid)
			{
				Log.Write("ClashNarrowPhaseItem.Exec: invalid objects - skip");
				return false;
			}
			if (!THIS.GetObjPointCloudAccess(objIdPC, out var pcAccess))
			{
				Log.Write("ClashNarrowPhaseItem.Exec: objIdPC not point cloud - skip");
				return false;
			}
			if (!THIS.GetObjRegularAccess(objIdRegular, out var regularAccess))
			{
				Log.Write("ClashNarrowPhaseItem.Exec: objIdRegular not regular - skip");
				return false;
			}
			bool executed = false;
			THIS.clashDetectInit();
			nativeCreate(-1);
			nativeAssignParams(in tolerance, testType);
			FragmentPointCloud obj = pcAccess.instanceCadPart.cadPart.fragments[pcAccess.indxFragment] as FragmentPointCloud;
			PointCloudTree.Node pn = new PointCloudTree.Node(obj.def.node_address);
			pcAccess.instanceCadPart.cadPart.tree.getNodeAABB(pn, out Vector3 min, out Vector3 max);
			// The point cloud gets an identity object matrix, so only its part's collision
			// transform places it.
			Matrix4x4 mat = Matrix4x4.identity;
			vim.Vector3d rightPos;
			assignTransform(0, pcAccess.instanceCadPart.transform_collision, mat, out rightPos);
			// printMatrices gates only the tree-bounds and matrix logs. The node bounds and the
			// object bounds below are logged either way.
			if (printMatrices)
			{
				Vector3 aabbMin = pcAccess.instanceCadPart.cadPart.tree.m_AabbMin;
				Vector3 aabbMax = pcAccess.instanceCadPart.cadPart.tree.m_AabbMax;
				Bounds treeBounds = EntitiesFactoryCad.TransformMinMax(aabbMin, aabbMax, pcAccess.instanceCadPart.transform_collision.toUnity2());
				Log.Write(mat.ToString("f6"));
				EntitiesFactoryCad.LogAABB(1, treeBounds.min, treeBounds.max, true, "pc tree");
			}
			ObjectMem objectMem = regularAccess.instanceCadPart.cadPart.getObject(objIdRegular.IndxObj);
			assignTransform(1, regularAccess.instanceCadPart.transform_collision, objectMem.matrix, out var pos);
			if (printMatrices)
			{
				Log.Write(objectMem.matrix.ToString("f6"));
			}
			Bounds nodeBounds = EntitiesFactoryCad.TransformMinMax(min, max, pcAccess.instanceCadPart.transform_collision.toUnity2());
			EntitiesFactoryCad.LogAABB(1, nodeBounds.min, nodeBounds.max, true, $"pc_node #{pn.Index}");
			// Object bounds are logged only when tree_index is non-negative. The quantized BVH
			// node bounds are unquantized first and then moved by the collision transform.
			if (objectMem.tree_index >= 0)
			{
				QuantizedBvh tree = regularAccess.instanceCadPart.cadPart.tree;
				QuantizedBvh.Node node = tree.m_quantizedContiguousNodes[objectMem.tree_index];
				Vector3 min2 = tree.unQuantize(ref node.aabbMin);
				Vector3 max2 = tree.unQuantize(ref node.aabbMax);
				Bounds objBounds = EntitiesFactoryCad.TransformMinMax(min2, max2, regularAccess.instanceCadPart.transform_collision.toUnity2());
				EntitiesFactoryCad.LogAABB(1, objBounds.min, objBounds.max, true, $"obj #{objectMem.tree_index}");
			}
			List<vim.PointCloudJS.PointAttribute> pointAttributes = pcAccess.instanceCadPart.cadPart.sceneDef.point_cloud_js.pointAttributes;
			// Computes the byte size of one point from its attributes: POSITION_CARTESIAN is 12 bytes,
			// COLOR_PACKED (RGBA) is 4 and INTENSITY is 2. For example, position plus colour gives 16 bytes per point.
			// Any other attribute throws before native data is assigned.
			int pointSize = 0;
			foreach (vim.PointCloudJS.PointAttribute item in pointAttributes)
			{
				if (item == vim.PointCloudJS.PointAttribute.POSITION_CARTESIAN)
				{
					pointSize += 12;
				}
				else if (item == vim.PointCloudJS.PointAttribute.COLOR_PACKED)
				{
					pointSize += 4;
				}
				else
				{
					if (item != vim.PointCloudJS.PointAttribute.INTENSITY)
					{
						throw new Exception($"Unknown fragment PointAttribute {item}");
					}
					pointSize += 2;
				}
			}
			// The screen point size is divided by the largest absolute scale axis of the part. For
			// example, a size of 4 with a scale of (2, 1, 1) gives 2. A zero max scale leaves the
			// size unchanged.
			float screenPointSize = SettingsService.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
			float maxScale = pcAccess.instanceCadPart.matrix.lossyScale.MaxAbs();
			if (maxScale > 0f)
			{
				screenPointSize /= maxScale;
			}
			// The root counts as level 0 and any other node as Level + 1; the part's highlight
			// level is subtracted and the result is clamped at 0. For example, Level 3 with
			// highlight 2 gives 2, and the root with highlight 2 gives -2, which becomes 0.
			int relativeLevel = (pn.IsRoot ? 0 : (pn.Level + 1)) - pcAccess.instanceCadPart.GetHighlightLevel();
			if (relativeLevel < 0)
			{
				relativeLevel = 0;
			}
			using (FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(pcAccess.instanceCadPart.cadPart.getEntryFullFileName(obj.def.storage.blob_index)))
			{
				if (fileMap != null && nativeAssignPCData(0, fileMap, obj, in min, in max, pointSize, screenPointSize, pcAccess.instanceCadPart.cadPart.tree.scale, in rightPos, relativeLevel))
				{
					// Fragments of the regular object are tried in order, each with its own mapped
					// file that is disposed at the end of the iteration.
					for (int i = 0; i < objectMem.fragment_count; i++)
					{
						// Once one fragment has been assigned and tested, the loop stops. The
						// contacts therefore come from a single fragment, and later fragments are
						// not tested.
						if (executed)
						{
							break;
						}
						FragmentMem fragmentMem = regularAccess.instanceCadPart.cadPart.fragments[objectMem.fragment_index + i] as FragmentMem;
						using FileMapManager.FileMap fileMap2 = THIS.fileMapManager.Use(regularAccess.instanceCadPart.cadPart.getEntryFullFileName(fragmentMem.def.storage.blob_index));
						if (fileMap2 != null && nativeAssignData(1, fileMap2, fragmentMem.def, in pos))
						{
							int contactsCount = nativeExec();
							for (int j = 0; j < contactsCount; j++)
							{
								if (nativeGetResult(j, out var item2))
								{
									contactPoints.Add(item2);
								}
							}
							executed = true;
						}
					}
				}
			}
			nativeClose();
			return executed;
		}

		/// <summary>
		/// Float version: it composes the link transform with objMatrix, conjugates the result as
		/// transpose(B) * M * B with the basis matrix, and splits out the absolute lossy scale. For
		/// example, a scale of (2, -3, 1) gives matrixScale (2, 3, 1), and the matrix is rescaled
		/// by (0.5, 1/3, 1) so that only rotation and translation remain.
		/// </summary>
		private void ComputeBulletTransform(out vim.Vector3d matrixScale_, out Matrix4x4 trans2_, ref vim.Transform_d linkTransform, Matrix4x4 objMatrix)
		{
			trans2_ = linkTransform.ToMatrix4().toUnity2() * objMatrix;
			Matrix4x4 matToBulletCS = GetMatToBulletCS();
			trans2_ = matToBulletCS.transpose * trans2_ * matToBulletCS;
			Vector3 v = trans2_.lossyScale;
			Extension.MakeAbs(ref v);
			matrixScale_ = new vim.Vector3d(v.x, v.y, v.z);
			trans2_ = SteamVR_Utils.MakeRotationScaled(trans2_, new Vector3(1f / v.x, 1f / v.y, 1f / v.z));
		}

		/// <summary>
		/// Same steps in double precision. Unlike the float version, the scale is taken directly
		/// from Scale, with no absolute value applied before the inverse factors are built.
		/// </summary>
		private void ComputeBulletTransformD(out vim.Vector3d matrixScale_, out ralveto.Matrix4x4d trans2_, ref vim.Transform_d linkTransform, Matrix4x4 objMatrix)
		{
			ralveto.Matrix4x4d lhs = ralveto.Matrix4x4d.FromTransform(ref linkTransform);
			ralveto.Matrix4x4d rhs = Extension.ToMatrix4x4d(objMatrix);
			ralveto.Matrix4x4d matrix4x4d = lhs * rhs;
			ralveto.Matrix4x4d matToBulletCS_d = GetMatToBulletCS_d();
			trans2_ = matToBulletCS_d.transpose * matrix4x4d * matToBulletCS_d;
			vim.Vector3d scale = trans2_.Scale;
			matrixScale_ = new vim.Vector3d(scale.x, scale.y, scale.z);
			vim.Vector3d fxQ = new vim.Vector3d(1.0 / scale.x, 1.0 / scale.y, 1.0 / scale.z);
			trans2_ = trans2_.MakeRotationScaled(ref fxQ);
		}
	}

	/// <summary>
	/// One clash between objA and objB. center is its first contact point, and contacts holds any
	/// further points merged in from other pairs.
	/// </summary>
	public struct ClashesPair
	{
		public delegate bool ContactFilterFunc(in vim.Vector3d v);

		public ObjID objA;

		public ObjID objB;

		public vim.Vector3d center;

		public List<vim.Vector3d> contacts;

		/// <summary>
		/// Because the center counts as a contact, a pair with null contacts reports 1 and a pair
		/// with three extra contacts reports 4.
		/// </summary>
		public int NumContacts => (contacts?.Count ?? 0) + 1;

		public bool IsValid => objA.IsValid && objB.IsValid;

		/// <summary>
		/// Merges the other pair's center and contacts into this list, keeping each point the
		/// filter accepts (a null filter accepts all) and returning the number rejected. For
		/// example, a center plus 2 contacts with one rejected adds two and returns 1. Because
		/// ClashesPair is a struct, the list created here lands only in the instance the call is
		/// made on.
		/// </summary>
		public int AddContact(in ClashesPair other, ContactFilterFunc contactFilterFunc)
		{
			int rejected = 0;
			if (contacts == null)
			{
				contacts = new List<vim.Vector3d>();
			}
			if (contactFilterFunc == null || contactFilterFunc(in other.center))
			{
				contacts.Add(other.center);
			}
			else
			{
				rejected++;
			}
			if (other.contacts != null)
			{
				foreach (vim.Vector3d contact in other.contacts)
				{
					if (contactFilterFunc == null || contactFilterFunc(in contact))
					{
						contacts.Add(contact);
					}
					else
					{
						rejected++;
					}
				}
			}
			return rejected;
		}

		/// <summary>
		/// B selects objB. A point-cloud part returns its own entity; any other part returns its
		/// factory parent entity.
		/// </summary>
		public EntityID Head(bool B)
		{
			ObjID obj = (B ? objB : objA);
			InstanceCadPart instanceCadPart = THIS.instanceCadParts[obj.IndxInstanceCadPart];
			InstanceCadPartPointCloud instanceCadPartPointCloud = instanceCadPart as InstanceCadPartPointCloud;
			if (instanceCadPartPointCloud != null)
			{
				return instanceCadPartPointCloud.entityID;
			}
			return instanceCadPart.dbc.entityFactoryParent;
		}

		/// <summary>
		/// For a regular part, the object index is mapped through objectToEntityMap to an entity in
		/// the part's factory. A point-cloud part returns its own entity.
		/// </summary>
		public EntityID Geometry(bool B)
		{
			ObjID obj = (B ? objB : objA);
			InstanceCadPart instanceCadPart = THIS.instanceCadParts[obj.IndxInstanceCadPart];
			InstanceCadPartPointCloud instanceCadPartPointCloud = instanceCadPart as InstanceCadPartPointCloud;
			if (instanceCadPartPointCloud != null)
			{
				return instanceCadPartPointCloud.entityID;
			}
			return new EntityID(instanceCadPart.dbc.EntitiesFactoryId, instanceCadPart.dbc.objectToEntityMap[obj.IndxObj], 0);
		}

		public EntityID FirstObject(bool B)
		{
			ObjID obj = (B ? objB : objA);
			InstanceCadPart instanceCadPart = THIS.instanceCadParts[obj.IndxInstanceCadPart];
			InstanceCadPartPointCloud instanceCadPartPointCloud = instanceCadPart as InstanceCadPartPointCloud;
			if (instanceCadPartPointCloud != null)
			{
				return instanceCadPartPointCloud.entityID;
			}
			// Searches backward in firstObjectStates from the geometry's entity index for the
			// nearest set bit, which is taken as the first object's index.
			int firstObjectIndex = instanceCadPart.dbc.firstObjectStates.PreviousSetBit(instanceCadPart.dbc.objectToEntityMap[obj.IndxObj]);
			return new EntityID(instanceCadPart.dbc.EntitiesFactoryId, firstObjectIndex, 0);
		}

		/// <summary>
		/// All outputs start at 0. If the first-object lookup fails after the geometry lookup
		/// succeeded, sceneBindUniqueId and geometryEvvirelId stay filled even though the method
		/// returns false.
		/// </summary>
		public bool GetEvvirelIDs(bool B, out long sceneBindUniqueId, out long geometryEvvirelId, out long firstObjectEvvirelId)
		{
			sceneBindUniqueId = 0L;
			geometryEvvirelId = 0L;
			firstObjectEvvirelId = 0L;
			var entityID = Geometry(B);
			if (!THIS.treeModelSceneImpl.getSelectionStorageItemLIIL(entityID, out var geometryItem))
			{
				return false;
			}
			sceneBindUniqueId = geometryItem.sceneBindUniqueId;
			geometryEvvirelId = geometryItem.entity_id;
			entityID = FirstObject(B);
			if (!THIS.treeModelSceneImpl.getSelectionStorageItemLIIL(entityID, out var firstObjectItem))
			{
				return false;
			}
			firstObjectEvvirelId = firstObjectItem.entity_id;
			return true;
		}

		/// <summary>
		/// Built as head name and first-object name for A, then " vs ", then the same for B, for
		/// example "H1:O1 vs H2:O2".
		/// </summary>
		public string Name => THIS.treeModelSceneImpl.GetEvvirelName(Head(B: false)) + ":" + THIS.treeModelSceneImpl.GetEvvirelName(FirstObject(B: false)) + " vs " + THIS.treeModelSceneImpl.GetEvvirelName(Head(B: true)) + ":" + THIS.treeModelSceneImpl.GetEvvirelName(FirstObject(B: true));

		/// <summary>
		/// Only the two object IDs are exchanged; center and contacts are left as they are.
		/// </summary>
		public void Swap()
		{
			ObjID objID = objA;
			objA = objB;
			objB = objID;
		}

		public ClashesPair(ObjID objA, ObjID objB)
		{
			this.objA = objA;
			this.objB = objB;
			center = default(vim.Vector3d);
			contacts = null;
		}

		public override string ToString()
		{
			return $"{objA}<->{objB}";
		}
	}

	/// <summary>
	/// All state is static and shared by every caller. buffer doubles as the enabled flag: while it
	/// is null, the alloc methods return false and the free methods return early.
	/// </summary>
	private class CycleBuf
	{
		protected static object loc = new object();

		protected static byte[] buffer = null;

		private static byte[] byteArray = new byte[0];

		private static Vector2[] vector2Array = new Vector2[0];

		private static Vector3[] vector3Array = new Vector3[0];

		private static Vector4[] vector4Array = new Vector4[0];

		private static Color32[] color32Array = new Color32[0];

		private static int[] intArray = new int[0];

		private static int[][] int2Array = new int[0][];

		public static void Reset()
		{
			SceneBuilder_CycleBuf_Reset();
		}

		/// <summary>
		/// Allocates the managed buffer and passes it, together with the empty typed arrays, to the
		/// native side through a GCHandle. The handle is freed right after the call, so its address
		/// is valid only during that call.
		/// </summary>
		public static void Init(int bufSize)
		{
			buffer = new byte[bufSize];
			CycleBuf_InitArgs initArgs = new CycleBuf_InitArgs
			{
				buffer = buffer,
				byteArray = byteArray,
				vector2Array = vector2Array,
				vector3Array = vector3Array,
				vector4Array = vector4Array,
				color32Array = color32Array,
				intArray = intArray,
				int2Array = int2Array
			};
			GCHandle initArgsHandle = GCHandleAlloc(initArgs);
			SceneBuilder_CycleBuf_Init(GCHandleAddr(initArgsHandle));
			initArgsHandle.Free();
		}

		/// <summary>
		/// Only the managed reference is dropped, under the lock. Later alloc and free calls then
		/// skip the native side.
		/// </summary>
		public static void Clear()
		{
			lock (loc)
			{
				buffer = null;
			}
		}

		/// <summary>
		/// Zeroes the outputs, then lets the native side fill them under the lock.
		/// </summary>
		public static void Info(out int all_used, out int count_used, out int all_free, out int max_free)
		{
			all_used = 0;
			count_used = 0;
			all_free = 0;
			max_free = 0;
			lock (loc)
			{
				SceneBuilder_CycleBuf_Info(ref all_used, ref count_used, ref all_free, ref max_free);
			}
		}

		/// <summary>
		/// Sizes come from def. The native call writes through the handle, so on success the filled
		/// values are read from loadArgsHandle.Target rather than from the local variable, and buf
		/// is changed only then. Both handles are freed before returning, whatever the result.
		/// </summary>
		public static bool AllocFragmentBuf(Fragment.Buf buf, Fragment3Def def)
		{
			if (buffer == null)
			{
				return false;
			}
			lock (loc)
			{
				CycleBuf_AllocFragmentArgs allocArgs = default(CycleBuf_AllocFragmentArgs);
				allocArgs.verticesCount = def.verticesCount;
				allocArgs.indexesCount = def.indicesCount;
				allocArgs.exist = def.exist;
				LoadFragmentArgs loadArgs = default(LoadFragmentArgs);
				GCHandle allocArgsHandle = GCHandleAlloc(allocArgs);
				GCHandle loadArgsHandle = GCHandleAlloc(loadArgs);
				bool result = SceneBuilder_CycleBuf_AllocFragmentBuf(GCHandleAddr(allocArgsHandle), GCHandleAddr(loadArgsHandle));
				if (result)
				{
					loadArgs = (LoadFragmentArgs)loadArgsHandle.Target;
					buf.vertices = loadArgs.vertices;
					buf.surface = loadArgs.indexes;
					buf.colors = loadArgs.colors;
					buf.uvs1 = loadArgs.uvs1;
					buf.uvs2 = loadArgs.uvs2;
					buf.normals = loadArgs.normals;
					buf.tangents = loadArgs.tangents;
					buf.pVertices = loadArgs.pVertices;
					buf.pNormals = loadArgs.pNormals;
				}
				loadArgsHandle.Free();
				allocArgsHandle.Free();
				return result;
			}
		}

		/// <summary>
		/// The arrays are copied into the args and cleared on buf before the native free, so buf no
		/// longer refers to the returned memory.
		/// </summary>
		public static void FreeFragmentBuf(Fragment.Buf buf)
		{
			if (buffer == null)
			{
				return;
			}
			lock (loc)
			{
				LoadFragmentArgs loadArgs = default(LoadFragmentArgs);
				loadArgs.vertices = buf.vertices;
				loadArgs.indexes = buf.surface;
				loadArgs.colors = buf.colors;
				loadArgs.uvs1 = buf.uvs1;
				loadArgs.uvs2 = buf.uvs2;
				loadArgs.normals = buf.normals;
				loadArgs.tangents = buf.tangents;
				buf.vertices = null;
				buf.surface = null;
				buf.colors = null;
				buf.uvs1 = null;
				buf.uvs2 = null;
				buf.normals = null;
				buf.tangents = null;
				GCHandle loadArgsHandle = GCHandleAlloc(loadArgs);
				SceneBuilder_CycleBuf_FreeFragmentBuf(GCHandleAddr(loadArgsHandle));
				loadArgsHandle.Free();
			}
		}

		/// <summary>
		/// On success, the buffer the native side placed behind the handle is read from its Target
		/// and stored on textureMem. On failure, textureMem is left unchanged.
		/// </summary>
		public static bool AllocTextureBuf(TextureMem textureMem, int size)
		{
			if (buffer == null)
			{
				return false;
			}
			lock (loc)
			{
				LoadTextureArgs textureArgs = default(LoadTextureArgs);
				GCHandle textureArgsHandle = GCHandleAlloc(textureArgs);
				bool result = SceneBuilder_CycleBuf_AllocTextureBuf(size, GCHandleAddr(textureArgsHandle));
				if (result)
				{
					textureMem.buffer = ((LoadTextureArgs)textureArgsHandle.Target).buf;
				}
				textureArgsHandle.Free();
				return result;
			}
		}

		/// <summary>
		/// The buffer is detached from textureMem before the native free, so textureMem no longer
		/// refers to it.
		/// </summary>
		public static void FreeTextureBuf(TextureMem textureMem)
		{
			if (buffer == null)
			{
				return;
			}
			lock (loc)
			{
				LoadTextureArgs textureArgs = default(LoadTextureArgs);
				textureArgs.buf = textureMem.buffer;
				textureMem.buffer = null;
				GCHandle textureArgsHandle = GCHandleAlloc(textureArgs);
				SceneBuilder_CycleBuf_FreeTextureBuf(GCHandleAddr(textureArgsHandle));
				textureArgsHandle.Free();
			}
		}
	}

	/// <summary>
	/// Circular deque over an array. default(T) entries act as holes: Remove blanks matches without
	/// shifting, and First and Peek skip over holes, consuming them. count includes any holes not
	/// yet skipped.
	/// </summary>
	private class CycleList<T>
	{
		private T[] array;

		private int first;

		private int count;

		public T First()
		{
			// Pops from the front and clears each slot passed. For example, [hole, a] with count 2
			// returns a and leaves count 0.
			while (count > 0)
			{
				T val = array[first];
				array[first] = default(T);
				first = (first + 1) % array.Length;
				count--;
				if (!object.Equals(val, default(T)))
				{
					return val;
				}
			}
			return default(T);
		}

		/// <summary>
		/// Discards leading holes by advancing first and lowering count, but leaves the found item
		/// in place.
		/// </summary>
		public T Peek()
		{
			while (count > 0)
			{
				T val = array[first];
				if (!object.Equals(val, default(T)))
				{
					return val;
				}
				first = (first + 1) % array.Length;
				count--;
			}
			return default(T);
		}

		/// <summary>
		/// Reads by raw logical index, so it returns default(T) both for a hole and for an index
		/// outside 0..count-1.
		/// </summary>
		public T Peek(int indx)
		{
			if (indx < 0 || indx >= count)
			{
				return default(T);
			}
			indx = (first + indx) % array.Length;
			return array[indx];
		}

		/// <summary>
		/// Grows first when full, then steps first back by one with wraparound. For example, first
		/// 0 with capacity 16 becomes 15.
		/// </summary>
		public void AddFirst(T item)
		{
			if (count >= array.Length)
			{
				expand();
			}
			count++;
			first--;
			if (first < 0)
			{
				first = array.Length - 1;
			}
			array[first] = item;
		}

		/// <summary>
		/// After the increment, the item goes to (first + count - 1) mod capacity. For example,
		/// first 14 and count rising from 2 to 3 gives slot 0.
		/// </summary>
		public void AddLast(T item)
		{
			if (count >= array.Length)
			{
				expand();
			}
			count++;
			int indx = (first + count - 1) % array.Length;
			array[indx] = item;
		}

		public bool Contains(T item)
		{
			for (int i = 0; i < count; i++)
			{
				int indx = (first + i) % array.Length;
				if (object.Equals(item, array[indx]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Blanks every equal entry; count is unchanged, so the holes are removed later by First or
		/// Peek.
		/// </summary>
		public void Remove(T item)
		{
			for (int i = 0; i < count; i++)
			{
				int indx = (first + i) % array.Length;
				if (object.Equals(item, array[indx]))
				{
					array[indx] = default(T);
				}
			}
		}

		public int Count => count;

		public int Capacity => array.Length;

		/// <summary>
		/// Only the indices are reset; old references stay in the array until they are overwritten.
		/// </summary>
		public void Clear()
		{
			first = 0;
			count = 0;
		}

		/// <summary>
		/// Doubles the capacity and copies the elements in logical order starting at index 0, which
		/// is why first is reset to 0.
		/// </summary>
		private void expand()
		{
			T[] newArray = new T[this.array.Length * 2];
			for (int i = 0; i < count; i++)
			{
				int indx = (first + i) % this.array.Length;
				newArray[i] = this.array[indx];
			}
			this.array = newArray;
			first = 0;
		}

		public CycleList()
		{
			array = new T[16];
		}

		public CycleList(int capacity)
		{
			array = new T[capacity];
		}
	}

	/// <summary>
	/// Same circular deque without hole handling: default values are ordinary elements, and Remove
	/// closes the gap by shifting.
	/// </summary>
	internal class CycleListStruct<T>
	{
		private T[] array;

		private int first;

		private int count;

		public T First()
		{
			if (count > 0)
			{
				T result = array[first];
				first = (first + 1) % array.Length;
				count--;
				return result;
			}
			return default(T);
		}

		public T Peek()
		{
			if (count > 0)
			{
				return array[first];
			}
			return default(T);
		}

		public void AddFirst(T item)
		{
			if (count >= array.Length)
			{
				expand();
			}
			count++;
			first--;
			if (first < 0)
			{
				first = array.Length - 1;
			}
			array[first] = item;
		}

		public void AddLast(T item)
		{
			if (count >= array.Length)
			{
				expand();
			}
			count++;
			int indx = (first + count - 1) % array.Length;
			array[indx] = item;
		}

		public int Count => count;

		public int Capacity => array.Length;

		public void Clear()
		{
			first = 0;
			count = 0;
		}

		/// <summary>
		/// Removes the first element equal to item, keeping the order of the others; false when
		/// none is equal.
		/// </summary>
		public bool Remove(T item)
		{
			var comparer = System.Collections.Generic.EqualityComparer<T>.Default;
			for (int i = 0; i < count; i++)
			{
				if (!comparer.Equals(array[(first + i) % array.Length], item))
					continue;
				// Each later element moves one step toward the front. The last logical slot keeps
				// a stale copy, but it lies outside count.
				for (int j = i; j < count - 1; j++)
					array[(first + j) % array.Length] = array[(first + j + 1) % array.Length];
				count--;
				return true;
			}
			return false;
		}

		private void expand()
		{
			T[] newArray = new T[this.array.Length * 2];
			for (int i = 0; i < count; i++)
			{
				int indx = (first + i) % this.array.Length;
				newArray[i] = this.array[indx];
			}
			this.array = newArray;
			first = 0;
		}

		public CycleListStruct()
		{
			array = new T[16];
		}

		public CycleListStruct(int capacity)
		{
			array = new T[capacity];
		}
	}

	private partial class FileMapManager
	{
		/// <summary>
		/// lockObject guards list, map, openFiles and lenght in Use, Used, Reset and Configure.
		/// </summary>
		private object lockObject = new object();

		private int maxOpenFiles = 10000;

		/// <summary>
		/// A value of 0 or below means there is no byte limit. configLenght sets -1, and
		/// downLenghtLimit sets a positive cap.
		/// </summary>
		private long maxLenght = -1L;

		/// <summary>
		/// list is kept in recency order, with the most recently used map first. map finds a file's
		/// node by its full file name.
		/// </summary>
		private LinkedList<FileMap> list = new LinkedList<FileMap>();

		private Dictionary<string, LinkedListNode<FileMap>> map = new Dictionary<string, LinkedListNode<FileMap>>();

		private int openFiles;

		private long lenght;

		public partial class FileMap : IDisposable
		{
			public string FullFileName { get; private set; }

			public long Lenght { get; private set; }

			private FileStream fileStream;

			private IntPtr handle;

			private int useCounter;

			private IntPtr nativeObj;

			private string nameOfMappingObject;

			public IntPtr basePtr;

			public uint baseOffset;
		}

		/// <summary>
		/// Returns true when a byte cap is set and adding the new length would exceed it, or when
		/// one more open file would reach maxOpenFiles. For example, 9999 open files against 10000
		/// counts as over the limit.
		/// </summary>
		private bool isOverLimits(long fileMapLenght)
		{
			if (maxLenght > 0 && lenght + fileMapLenght > maxLenght)
			{
				return true;
			}
			if (openFiles + 1 >= maxOpenFiles)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The new cap is half of the bytes currently mapped, for example 800 MB becomes 400 MB,
		/// and idle maps are then evicted. The log divides by 1048576 to show megabytes.
		/// </summary>
		private void downLenghtLimit(long fileMapLenght)
		{
			long newMaxLenght = lenght / 2;
			Log.Write("SceneBuilder3_FileMap_Map: down lenght limits {0:0.00} -> {1:0.00}", maxLenght / 1048576f, newMaxLenght / 1048576f);
			maxLenght = newMaxLenght;
			tryApplyLimits(fileMapLenght);
		}

		/// <summary>
		/// Walks from the tail, which holds the least recently used maps, unmapping maps that are
		/// still mapped with a use count of zero, and stops once under the limits. Evicted entries
		/// stay in list and map. If every map is in use, the limits can stay exceeded.
		/// </summary>
		private void tryApplyLimits(long fileMapLenght)
		{
			if (!isOverLimits(fileMapLenght))
			{
				return;
			}
			for (LinkedListNode<FileMap> linkedListNode = list.Last; linkedListNode != null; linkedListNode = linkedListNode.Previous)
			{
				FileMap fileMap = linkedListNode.Value;
				if (fileMap.UseCounter == 0 && fileMap.IsMap)
				{
					fileMap.UnUse(true);
					lenght -= fileMap.Lenght;
					openFiles--;
					if (!isOverLimits(fileMapLenght))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Finds or creates the map and moves it to the front. If it is not mapped yet, room is
		/// made before mapping. isMap is captured before fileMap.Use, so the counters rise only
		/// when this call did the mapping. A creation error is logged and returns null, and a
		/// failed fileMap.Use also returns null.
		/// </summary>
		public FileMap Use(string fullFileName, string nameOfMappingObject = null)
		{
			FileMap fileMap = null;
			lock (lockObject)
			{
				if (!map.TryGetValue(fullFileName, out var node))
				{
					try
					{
						fileMap = new FileMap(fullFileName, nameOfMappingObject);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						return null;
					}
					node = new LinkedListNode<FileMap>(fileMap);
					list.AddFirst(node);
					map.Add(fullFileName, node);
				}
				else
				{
					if (list.First != node)
					{
						list.Remove(node);
						list.AddFirst(node);
					}
					fileMap = node.Value;
				}
				bool isMap = fileMap.IsMap;
				if (!fileMap.IsMap)
				{
					tryApplyLimits(fileMap.Lenght);
				}
				if (fileMap.Use(this))
				{
					if (!isMap)
					{
						lenght += fileMap.Lenght;
						openFiles++;
					}
					return fileMap;
				}
			}
			return null;
		}

		public void UnUse(FileMap fileMap)
		{
			if (fileMap != null)
			{
				fileMap.UnUse(false);
			}
		}

		public void Used(out int _openFiles, out long _length)
		{
			lock (lockObject)
			{
				_openFiles = openFiles;
				_length = lenght;
			}
		}

		/// <summary>
		/// Deletes every map whatever its use count, empties list and map, and zeroes both
		/// counters.
		/// </summary>
		public void Reset()
		{
			lock (lockObject)
			{
				for (LinkedListNode<FileMap> linkedListNode = list.First; linkedListNode != null; linkedListNode = list.First)
				{
					linkedListNode.Value.delete();
					list.RemoveFirst();
				}
				map.Clear();
				lenght = 0L;
				openFiles = 0;
			}
		}

		/// <summary>
		/// maxOpenFiles changes only when max_nofiles is positive, while the byte limit is reset to
		/// none on every call.
		/// </summary>
		public void Configure(AproximateUseResources res)
		{
			lock (lockObject)
			{
				if (res.max_nofiles > 0)
				{
					maxOpenFiles = res.max_nofiles - 100 - MEMORY_FOR_NEW_ISSUE_MB - res.db_nofiles;
				}
				configLenght();
			}
		}

		private void configLenght()
		{
			maxLenght = -1L;
		}

		public FileMapManager()
		{
			configLenght();
		}
	}
}
