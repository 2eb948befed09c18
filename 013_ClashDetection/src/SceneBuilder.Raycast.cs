// New in the build: written from its callers (SceneBuilder's raycasts, the rulers, clicks, stamps and camera helpers).
using UnityEngine;

public sealed partial class SceneBuilder
{
	/// <summary>
	/// A scene object that a raycast or a selection hands on; ObjRender is one drawn by the
	/// streaming engine.
	/// </summary>
	public abstract class Obj
	{
	}

	/// <summary>
	/// Result of SceneBuilder.Raycast. obj is an Obj of the render scene or the GameObject of a
	/// physics collider, null when nothing was hit; backface tells that the triangle was hit from
	/// behind its normal.
	/// </summary>
	public struct RaycastHitObj
	{
		public object obj;
		public Vector3 point;
		public Vector3 normal;
		public float distance;
		public bool backface;
	}

	/// <summary>
	/// How far a raycast reaches, which layers it tests, whether physics colliders count, and
	/// whether transparent geometry is skipped (see RaycastDefaultArgs).
	/// </summary>
	public struct RaycastArgs
	{
		public float Distance;
		public int LayerMask;
		public bool UsePhysics;
		public bool ignoreTransparency;
	}
}
