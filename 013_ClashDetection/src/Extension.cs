// New in the build: written from its callers (the scene's grids, clashes, sheet outlines, cad-part transforms, materials, camera helpers, the bounding-volume trees).
using UnityEngine;

/// <summary>
/// Conversions of vim's types to Unity's. vim's vectors are in viewer axes, the same as Unity's,
/// so components are copied as they are. A ralveto.Matrix4 holds row vectors (rows 1-3 the bases,
/// row 4 the origin); a Unity matrix holds them as columns, so the conversion transposes.
/// </summary>
public static class Extension
{
	public static Vector3 toUnity2(this vim.Vector3 v)
	{
		return new Vector3(v.x, v.y, v.z);
	}

	public static Vector3 toUnity2(this vim.Vector3d v)
	{
		return new Vector3((float)v.x, (float)v.y, (float)v.z);
	}

	public static Vector2 toUnity2(this vim.Vector2 v)
	{
		return new Vector2(v.x, v.y);
	}

	public static Vector2 ToVector2(this vim.Vector2d v)
	{
		return new Vector2((float)v.x, (float)v.y);
	}

	public static vim.Vector2d ToVimVector2d(this Vector2 v)
	{
		return new vim.Vector2d { x = v.x, y = v.y };
	}

	public static Color toUnity2(this vim.Color c)
	{
		return new Color(c.r, c.g, c.b, c.a);
	}

	public static Matrix4x4 toUnity2(this ralveto.Matrix4 m)
	{
		var u = new Matrix4x4();
		u.m00 = (float)m._11; u.m01 = (float)m._21; u.m02 = (float)m._31; u.m03 = (float)m._41;
		u.m10 = (float)m._12; u.m11 = (float)m._22; u.m12 = (float)m._32; u.m13 = (float)m._42;
		u.m20 = (float)m._13; u.m21 = (float)m._23; u.m22 = (float)m._33; u.m23 = (float)m._43;
		u.m30 = (float)m._14; u.m31 = (float)m._24; u.m32 = (float)m._34; u.m33 = (float)m._44;
		return u;
	}

	/// <summary>
	/// The scene material's kind (vim.Material3Def.MaterialType) handed to the shader.
	/// </summary>
	public static void setMaterialType(this Material m, int materialType)
	{
		m.SetInt("_MaterialType", materialType);
	}

	public static Matrix4x4 toUnity2(this vim.Transform_d t)
	{
		return t.ToMatrix4().toUnity2();
	}

	/// <summary>
	/// Component-wise minimum and maximum with another vector (the bounding-volume trees clip
	/// boxes with them).
	/// </summary>
	public static Vector3 min(this Vector3 a, ref Vector3 b)
	{
		return Vector3.Min(a, b);
	}

	public static Vector3 max(this Vector3 a, ref Vector3 b)
	{
		return Vector3.Max(a, b);
	}

	/// <summary>
	/// The largest absolute component (the largest scale of a possibly mirrored matrix).
	/// </summary>
	public static float MaxAbs(this Vector3 v)
	{
		return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
	}

	public static void MakeAbs(ref Vector3 v)
	{
		v = new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
	}

	public static ralveto.Matrix4x4d ToMatrix4x4d(this Matrix4x4 m)
	{
		return new ralveto.Matrix4x4d(m);
	}

	public static ralveto.Matrix4x4d ToMatrix4x4d(this vim.Transform_d t)
	{
		return ralveto.Matrix4x4d.FromTransform(ref t);
	}

	/// <summary>
	/// Splits a matrix into the lengths of its axis columns (the scale) and the matrix with those
	/// columns made unit length (rotation and position).
	/// </summary>
	public static void SplitRotScale(in ralveto.Matrix4x4d m, out ralveto.Matrix4x4d rot, out vim.Vector3d scale)
	{
		scale = m.Scale;
		var inv = new vim.Vector3d(1.0 / scale.x, 1.0 / scale.y, 1.0 / scale.z);
		rot = m.MakeRotationScaled(ref inv);
	}

	public static void SplitRotScale(Matrix4x4 m, out Matrix4x4 rot, out vim.Vector3d scale)
	{
		var s = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
		scale = new vim.Vector3d(s.x, s.y, s.z);
		rot = SteamVR_Utils.MakeRotationScaled(m, new Vector3(1f / s.x, 1f / s.y, 1f / s.z));
	}

	/// <summary>
	/// Component-wise quotient and product (the bounding-volume tree's quantization and variance).
	/// </summary>
	public static Vector3 div(this Vector3 a, ref Vector3 b)
	{
		return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
	}

	public static Vector3 mul(this Vector3 a, ref Vector3 b)
	{
		return Vector3.Scale(a, b);
	}

	/// <summary>
	/// The index (0 x, 1 y, 2 z) of the largest component; the first one wins a tie.
	/// </summary>
	public static int maxAxis(this Vector3 v)
	{
		return v.x < v.y ? (v.y < v.z ? 2 : 1) : (v.x < v.z ? 2 : 0);
	}

	/// <summary>
	/// The point of the segment a-b nearest to this point.
	/// </summary>
	public static Vector3 nearestPointInLineSegment(this Vector3 p, Vector3 a, Vector3 b)
	{
		Vector3 ab = b - a;
		float len2 = Vector3.Dot(ab, ab);
		if (len2 == 0f)
			return a;
		return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
	}

	/// <summary>
	/// A mirroring matrix (negative determinant) turns the triangles' winding around.
	/// </summary>
	public static bool HasWrongWinding(this Matrix4x4 m)
	{
		return m.determinant < 0;
	}
}
