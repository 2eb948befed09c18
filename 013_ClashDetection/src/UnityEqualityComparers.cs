// New in the build: written from its callers (SceneBuilder.ProjectDeserializer's comparison of two loaded scenes).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Equality of Unity vectors and matrices within a tolerance on each component. Values that are
/// equal within a tolerance can hash differently, so GetHashCode is the same for all of them: these
/// comparers are for Equals, not for hashing.
/// </summary>
public sealed class Vector2EqualityComparer : IEqualityComparer<Vector2>
{
	readonly float tolerance;

	public Vector2EqualityComparer(float tolerance)
	{
		this.tolerance = tolerance;
	}

	public bool Equals(Vector2 a, Vector2 b)
	{
		return Mathf.Abs(a.x - b.x) <= tolerance && Mathf.Abs(a.y - b.y) <= tolerance;
	}

	public int GetHashCode(Vector2 v)
	{
		return 0;
	}
}

public sealed class Vector3EqualityComparer : IEqualityComparer<Vector3>
{
	readonly float tolerance;

	public Vector3EqualityComparer(float tolerance)
	{
		this.tolerance = tolerance;
	}

	public bool Equals(Vector3 a, Vector3 b)
	{
		return Mathf.Abs(a.x - b.x) <= tolerance && Mathf.Abs(a.y - b.y) <= tolerance && Mathf.Abs(a.z - b.z) <= tolerance;
	}

	public int GetHashCode(Vector3 v)
	{
		return 0;
	}
}

public sealed class Vector4EqualityComparer : IEqualityComparer<Vector4>
{
	readonly float tolerance;

	public Vector4EqualityComparer(float tolerance)
	{
		this.tolerance = tolerance;
	}

	public bool Equals(Vector4 a, Vector4 b)
	{
		return Mathf.Abs(a.x - b.x) <= tolerance && Mathf.Abs(a.y - b.y) <= tolerance
			&& Mathf.Abs(a.z - b.z) <= tolerance && Mathf.Abs(a.w - b.w) <= tolerance;
	}

	public int GetHashCode(Vector4 v)
	{
		return 0;
	}
}

public sealed class Matrix4x4EqualityComparer : IEqualityComparer<Matrix4x4>
{
	readonly float tolerance;

	public Matrix4x4EqualityComparer(float tolerance)
	{
		this.tolerance = tolerance;
	}

	public bool Equals(Matrix4x4 a, Matrix4x4 b)
	{
		for (int i = 0; i < 16; i++)
		{
			if (Mathf.Abs(a[i] - b[i]) > tolerance)
				return false;
		}
		return true;
	}

	public int GetHashCode(Matrix4x4 m)
	{
		return 0;
	}
}

public sealed class Color32EqualityComparer : IEqualityComparer<Color32>
{
	public bool Equals(Color32 a, Color32 b)
	{
		return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
	}

	public int GetHashCode(Color32 c)
	{
		return (c.r << 24) | (c.g << 16) | (c.b << 8) | c.a;
	}
}
