/*
 * Carries one grid snap result; a second grid direction or the triangle-line flag marks a point
 * snap.
 */
using UnityEngine;

public struct GridSnapData
{
	public Vector3 Pos;
	public Vector3 GridDir1;
	public Vector3? GridDir2;
	public bool isSnappedToTriangleVsGridLinePoint;
	public string GridName1;
	public string GridName2;

	public bool IsSnappedToAPoint() => GridDir2.HasValue || isSnappedToTriangleVsGridLinePoint;
}
