// Stand-in for the Unity engine (Unity.Mathematics): float3, float4 and the math functions the code calls,
// computed component-wise as in the package.
using System;

namespace Unity.Mathematics
{
	public struct float3 : IEquatable<float3>
	{
		public float x;
		public float y;
		public float z;

		public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public float3(float v) { x = v; y = v; z = v; }

		public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
		public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
		public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
		public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
		public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
		public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
		public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);

		public static implicit operator float3(float v) => new float3(v);
		public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
		public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

		/// <summary>
		/// Only Equals compares here, because no == or != operator is defined, whereas
		/// Unity.Mathematics defines them per component and returns a bool3.
		/// </summary>
		public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
		public override bool Equals(object o) => o is float3 f && Equals(f);
		/// <summary>
		/// The hash mixes the component hashes with shifts instead of using the package's
		/// math.hash, so its values differ from Unity's.
		/// </summary>
		public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
		public override string ToString() => string.Format("float3({0}f, {1}f, {2}f)", x, y, z);
	}

	public struct float4 : IEquatable<float4>
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public float4(float v) { x = v; y = v; z = v; w = v; }

		public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
		public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
		public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
		public static float4 operator /(float4 a, float4 b) => new float4(a.x / b.x, a.y / b.y, a.z / b.z, a.w / b.w);
		public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
		public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);
		public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
		public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);
		public static float4 operator -(float4 a, float b) => new float4(a.x - b, a.y - b, a.z - b, a.w - b);
		public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);

		public static implicit operator float4(float v) => new float4(v);
		public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
		public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

		/// <summary>
		/// As with float3, there is no per-component == that returns a bool4, and the hash below
		/// differs from math.hash.
		/// </summary>
		public bool Equals(float4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
		public override bool Equals(object o) => o is float4 f && Equals(f);
		public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
		public override string ToString() => string.Format("float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
	}

	public static class math
	{
		public static float abs(float x) => Math.Abs(x);
		public static float3 abs(float3 x) => new float3(Math.Abs(x.x), Math.Abs(x.y), Math.Abs(x.z));
		public static float max(float x, float y) => x > y ? x : y;
		public static float sqrt(float x) => (float)Math.Sqrt(x);
		public static float tan(float x) => (float)Math.Tan(x);
		public static float atan2(float y, float x) => (float)Math.Atan2(y, x);
		public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
		public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
		public static float rsqrt(float x) => 1f / (float)Math.Sqrt(x);
		public static float3 normalize(float3 x) => rsqrt(dot(x, x)) * x;
		public static float4 normalize(float4 x) => rsqrt(dot(x, x)) * x;
	}
}
