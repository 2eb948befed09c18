// New in the build: written from its callers (the narrow phase of SceneBuilder.ClashNarrowPhase, SceneBuilderClashAPI and SceneBuilderClashes):
// the ClashNarrowPhaseItem members that hand the test's parameters, transforms and mesh or point data to the native
// ClashDetect library and read its contacts back, through the ClashDetectNarrowPhaseItem* functions of SceneBuilder.cs.
// The argument records below are the layouts that library reads (sequential, 4-byte packed).
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder
{
	private partial class ClashNarrowPhaseItem
	{
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct ParamsArgs
		{
			public float toleranceX, toleranceY, toleranceZ;
			public int testType;
		}

		/// <summary>
		/// Rotation rows (3 x 3) and the offset, in the native frame.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct TransformArgs
		{
			public float r00, r01, r02, r10, r11, r12, r20, r21, r22;
			public double x, y, z;
		}

		/// <summary>
		/// A fragment's mesh in a mapped file: mem + offset is its storage, tree_len bytes of tree header come
		/// first; the vertices are scaled by scale, the part split off the object's transform.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct MeshArgs
		{
			public IntPtr mem;
			public long offset;
			public int tree_len;
			public int verticesCount;
			public int indicesCount;
			public int format;
			public long lenght;
			public double scaleX, scaleY, scaleZ;
		}

		/// <summary>
		/// A point cloud node in a mapped file: pointSize bytes a point, positions quantized by treeScale from
		/// the node's box (min, max); points are drawn at screenPointSize and tested down to level.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct PointCloudArgs
		{
			public IntPtr mem;
			public long offset;
			public int tree_len;
			public int pointsCount;
			public int format;
			public long lenght;
			public int pointSize;
			public float screenPointSize;
			public double treeScale;
			public float minX, minY, minZ, maxX, maxY, maxZ;
			public double scaleX, scaleY, scaleZ;
			public int level;
		}

		/// <summary>
		/// One contact: its distance, the points on both objects (native frame) and the triangles hit.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		struct ResultArgs
		{
			public double distance;
			public double x0, y0, z0;
			public double x1, y1, z1;
			public int triIndex0;
			public int triIndex1;
		}

		internal unsafe void nativeAssignParams(in Vector3 tolerance, int testType)
		{
			var args = new ParamsArgs { toleranceX = tolerance.x, toleranceY = tolerance.y, toleranceZ = tolerance.z, testType = testType };
			ClashDetectNarrowPhaseItemAssignParams(nativeItem, new IntPtr(&args));
		}

		unsafe void nativeAssignTransform(int indx, Matrix4x4 rotation, double x, double y, double z)
		{
			var args = new TransformArgs
			{
				r00 = rotation.m00, r01 = rotation.m01, r02 = rotation.m02,
				r10 = rotation.m10, r11 = rotation.m11, r12 = rotation.m12,
				r20 = rotation.m20, r21 = rotation.m21, r22 = rotation.m22,
				x = x, y = y, z = z
			};
			ClashDetectNarrowPhaseItemAssignTransform(nativeItem, indx, new IntPtr(&args));
		}

		unsafe bool nativeAssignData(int indx, FileMapManager.FileMap fileMap, vim.Fragment3Def def, in vim.Vector3d scale)
		{
			var args = new MeshArgs
			{
				mem = fileMap.basePtr,
				offset = fileMap.baseOffset + def.storage.offset,
				tree_len = def.tree_len,
				verticesCount = def.verticesCount,
				indicesCount = def.indicesCount,
				format = def.storage.format,
				lenght = def.storage.lenght,
				scaleX = scale.x, scaleY = scale.y, scaleZ = scale.z
			};
			return ClashDetectNarrowPhaseItemAssignData(nativeItem, indx, new IntPtr(&args));
		}

		unsafe bool nativeAssignPCData(int indx, FileMapManager.FileMap fileMap, FragmentPointCloud fragment, in Vector3 min, in Vector3 max,
			int pointSize, float screenPointSize, double treeScale, in vim.Vector3d scale, int level)
		{
			var def = fragment.def;
			var args = new PointCloudArgs
			{
				mem = fileMap.basePtr,
				offset = fileMap.baseOffset + def.storage.offset,
				tree_len = def.tree_len,
				pointsCount = def.verticesCount,
				format = def.storage.format,
				lenght = def.storage.lenght,
				pointSize = pointSize,
				screenPointSize = screenPointSize,
				treeScale = treeScale,
				minX = min.x, minY = min.y, minZ = min.z,
				maxX = max.x, maxY = max.y, maxZ = max.z,
				scaleX = scale.x, scaleY = scale.y, scaleZ = scale.z,
				level = level
			};
			return ClashDetectNarrowPhaseItemAssignPCData(nativeItem, indx, new IntPtr(&args));
		}

		/// <summary>
		/// The indx-th contact of the last Exec, its points taken back from the native frame. The
		/// triangles (tri0, tri1) are left to the caller, which reads them from the fragments.
		/// </summary>
		unsafe bool nativeGetResult(int indx, out ContactPoint point)
		{
			var args = new ResultArgs();
			point = default(ContactPoint);
			if (!ClashDetectNarrowPhaseItemGetResult(nativeItem, indx, new IntPtr(&args)))
				return false;
			point.distance = args.distance;
			point.worldPos0 = FromBTtoUnityCS(args.x0, args.y0, args.z0);
			point.worldPos1 = FromBTtoUnityCS(args.x1, args.y1, args.z1);
			point.triIndex0 = args.triIndex0;
			point.triIndex1 = args.triIndex1;
			return true;
		}
	}
}
