/*
 * Holds the three corners of a triangle by value, with an index accessor and a text form that
 * shows each coordinate to two decimals.
 */
using UnityEngine;

public struct TriangleVertices
{
	public Vector3 v0, v1, v2;

	public TriangleVertices(Vector3 v0, Vector3 v1, Vector3 v2)
	{
		this.v0 = v0;
		this.v1 = v1;
		this.v2 = v2;
	}

	/// <summary>
	/// Indexes other than 0, 1 and 2 read as the zero vector, and writes to them are ignored.
	/// </summary>
	public Vector3 this[int key]
	{
		get
		{
			return key switch
			{
				0 => v0, 
				1 => v1, 
				2 => v2, 
				_ => default(Vector3), 
			};
		}
		set
		{
			switch (key)
			{
			case 0:
				v0 = value;
				break;
			case 1:
				v1 = value;
				break;
			case 2:
				v2 = value;
				break;
			}
		}
	}

	public override string ToString()
	{
		return $"({v0.x:f2}, {v0.y:f2}, {v0.z:f2}), ({v1.x:f2}, {v1.y:f2}, {v1.z:f2}), ({v2.x:f2}, {v2.y:f2}, {v2.z:f2})";
	}
}
