/*
 * Axis-aligned 3D box that grows by adding points. It starts inverted, so the first point added
 * sets both corners, and it reports its center and half-size. Union and Set combine or copy boxes
 * corner by corner.
 */
using System;
using amazon.lib;
using vim;

namespace vimexp
{
 public class BoundingBoxXYZ {
	public Vector3d minPt;
	public Vector3d maxPt;
	public Transform_d transform;
	public bool isBig = false;

	public override string ToString() {
	 if (!IsValid)
		return "INVALID";
	 return string.Format("c = {0}, e = {1}", GetCenter(), GetExtent());
	}

	public BoundingBoxXYZ() {
	 // Min starts huge and max starts hugely negative, so IsValid stays false until a point is
	 // added. Halving keeps maxPt - minPt finite on an empty box, because MinValue - MaxValue
	 // would overflow to infinity.
	 minPt = new Vector3d() { x = Double.MaxValue / 2, y = Double.MaxValue / 2, z = Double.MaxValue / 2 };
	 maxPt = new Vector3d() { x = Double.MinValue / 2, y = Double.MinValue / 2, z = Double.MinValue / 2 };
	}

	public bool IsValid { get { return maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z; } }

	public void AddPoint(Vector3d v) {
	 AddPoint(v.x, v.y, v.z);
	}

	/// <summary>
	/// Each corner is compared with a tolerance of 0.005.
	/// </summary>
	public bool AlmostEqual(BoundingBoxXYZ other) {
	 return minPt.AlmostEqual(other.minPt, 0.005) && maxPt.AlmostEqual(other.maxPt, 0.005);
	}

	public void AddPoint(double x, double y, double z) {
	 if (minPt.x > x) minPt.x = x;
	 if (minPt.y > y) minPt.y = y;
	 if (minPt.z > z) minPt.z = z;
	 if (maxPt.x < x) maxPt.x = x;
	 if (maxPt.y < y) maxPt.y = y;
	 if (maxPt.z < z) maxPt.z = z;
	}

	public Vector3d GetCenter() {
	 return new Vector3d() { x = 0.5 * (maxPt.x + minPt.x), y = 0.5 * (maxPt.y + minPt.y), z = 0.5 * (maxPt.z + minPt.z) };
	}

	/// <summary>
	/// Returns half-sizes. For min (0,0,0) and max (2,4,6), GetCenter gives (1,2,3) and this gives
	/// (1,2,3).
	/// </summary>
	public Vector3d GetExtent() {
	 return new Vector3d() { x = 0.5 * (maxPt.x - minPt.x), y = 0.5 * (maxPt.y - minPt.y), z = 0.5 * (maxPt.z - minPt.z) };
	}

	/// <summary>
	/// Subtracts, so the box moves by -offs.
	/// </summary>
	public void OffsetBy(Vector3d offs) {
	 minPt.x -= offs.x; minPt.y -= offs.y; minPt.z -= offs.z;
	 maxPt.x -= offs.x; maxPt.y -= offs.y; maxPt.z -= offs.z;
	}

	public void Union(BoundingBoxXYZ other) {
	 // Null or empty boxes are skipped so their sentinel corners are never pulled in.
	 if (other == null || !other.IsValid)
		return;

	 AddPoint(other.minPt);
	 AddPoint(other.maxPt);
	}

	public void Set(BoundingBoxXYZ other) {
	 minPt.set(other.minPt.x, other.minPt.y, other.minPt.z);
	 maxPt.set(other.maxPt.x, other.maxPt.y, other.maxPt.z);
	}
 }
}
