/*
 * Holds four integer margins (left, right, top, bottom) as a value with field-wise equality,
 * scaling and hashing, so that two margin sets can be compared directly.
 */
using System;

public struct RectOffsetStruct : IEquatable<RectOffsetStruct>
{
	public int left;

	public int right;

	public int top;

	public int bottom;

	public RectOffsetStruct(int left, int right, int top, int bottom)
	{
		this.left = left;
		this.right = right;
		this.top = top;
		this.bottom = bottom;
	}

	public RectOffsetStruct GetMultiplied(int mul)
	{
		// Scales each side on its own; (1,2,3,4) times 2 gives (2,4,6,8), and there is no overflow
		// check.
		return new RectOffsetStruct(left * mul, right * mul, top * mul, bottom * mul);
	}

	public override string ToString()
	{
		return $"left: {left}, right: {right}, top: {top}, bottom: {bottom}";
	}

	public bool Equals(RectOffsetStruct other)
	{
		// Two values are equal only when all four sides match.
		if (left == other.left && right == other.right && top == other.top)
		{
			return bottom == other.bottom;
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		return base.Equals(obj);
	}

	public override int GetHashCode()
	{
		// Combines the four fields in a fixed order, so equal values produce the same hash.
		return (((unchecked(2138554475 * -1521134295) + left.GetHashCode()) * -1521134295 + right.GetHashCode()) * -1521134295 + top.GetHashCode()) * -1521134295 + bottom.GetHashCode();
	}

	public static bool operator ==(RectOffsetStruct struct1, RectOffsetStruct struct2)
	{
		// Goes through the typed Equals, so the operators compare the four fields directly.
		return struct1.Equals(struct2);
	}

	public static bool operator !=(RectOffsetStruct struct1, RectOffsetStruct struct2)
	{
		return !(struct1 == struct2);
	}
}
