/*
 * Provides SceneBuilder's geometry helpers and small utilities: lock-guarded free-list pools for
 * fragment objects, tick arithmetic, texture pixel flipping, and ray, sphere, line, segment and
 * triangle queries. The queries build on one another. Clamped segment projection feeds the
 * nearest-point-in-triangle routine, and line-to-segment distance feeds line-to-triangle distance;
 * both end in the segment-to-triangle entry points. Plane-pair intersection feeds
 * makePlanesForShadows, which turns camera frustum planes into a volume facing the light. The two
 * public collected-geometry queries first apply section clipping planes, then delegate to
 * raycastCollected or nearestPointInTrianglesCollected.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

using vec2 = UnityEngine.Vector2;
using vec3 = UnityEngine.Vector3;
using vec4 = UnityEngine.Vector4;
using quat = UnityEngine.Quaternion;
using mat4 = UnityEngine.Matrix4x4;
using System.Runtime.InteropServices;

public sealed partial class SceneBuilder
{
	public static event Action OnChangedAliasEvvirelName;
	/// <summary>
	/// Raises the static event and catches any handler exception so it does not reach the caller;
	/// it is logged instead. Because a multicast delegate stops at the first throwing handler, the
	/// handlers after it are not called.
	/// </summary>
	void sendChangedAliasEvvirelName()
	{
		if (OnChangedAliasEvvirelName != null)
		{
			try
			{
				OnChangedAliasEvvirelName();
			}
			catch (Exception e)
			{
				amazon.lib.Log.Write(e.ToString());
			}
		}
	}

	/// <summary>
	/// Masks both values to 31 bits so the result is never negative, then handles one wrap of the
	/// counter. Example: prev = 0x7ffffff0, cur = 5 gives 5 + (0x7fffffff - 0x7ffffff0) = 20.
	/// </summary>
	public static int DeltaTicks(int cur, int prev)
	{
		cur &= 0x7fffffff;
		prev &= 0x7fffffff;

		if (cur >= prev)
			return cur - prev;

		return cur + (0x7fffffff - prev);
	}

	/// <summary>
	/// Pops the head of a singly linked free list threaded through Fragment.Buf.next. When the list
	/// is empty, it allocates a new buffer. The lock makes push and pop atomic across threads.
	/// </summary>
	Fragment.Buf fragmentBuf_New()
	{
		lock (fragmentBufLock)
		{
			if (fragmentBufFree != null)
			{
				Fragment.Buf ret = fragmentBufFree;
				fragmentBufFree = ret.next;
				// Unlinks the item so the caller gets a buffer that holds no reference into the
				// pool.
				ret.next = null;
				return ret;
			}

			return new Fragment.Buf();
		}
	}

	/// <summary>
	/// Pushes the buffer back without resetting its contents. Callers must not touch it after this
	/// call, because a later fragmentBuf_New may hand it out again.
	/// </summary>
	void fragmentBuf_Free(Fragment.Buf buf)
	{
		lock (fragmentBufLock)
		{
			buf.next = fragmentBufFree;
			fragmentBufFree = buf;
		}
	}

	/// <summary>
	/// Unlinks every pooled buffer one by one, so that none of them is still referenced through the
	/// chain.
	/// </summary>
	void fragmentBuf_PoolClear()
	{
		lock (fragmentBufLock)
		{
			while (fragmentBufFree != null)
			{
				var cur = fragmentBufFree;
				fragmentBufFree = cur.next;
				cur.next = null;
			}
		}
	}

	FragmentCombine fragmentCombine_New()
	{
		lock (fragmentCombineLock)
		{
			if (fragmentCombineFree != null)
			{
				FragmentCombine ret = fragmentCombineFree;
				fragmentCombineFree = ret.next;
				ret.next = null;
				return ret;
			}

			return new FragmentCombine();
		}
	}

	/// <summary>
	/// Pushes the object onto the free list, then resets its counters, memory accounting, item
	/// list, load state, ticks and material reference. A reused object therefore starts in the None
	/// load state.
	/// </summary>
	void fragmentCombine_Free(FragmentCombine fragment)
	{
		lock (fragmentCombineLock)
		{
			fragment.next = fragmentCombineFree;
			fragmentCombineFree = fragment;

			fragment.useCounter = 0;
			fragment.memUsage.clear();
			fragment.items.Clear();
			fragment.loadState = Fragment.LoadState.None;
			fragment.strategy_tick = 0;
			fragment.render_tick = 0;
			fragment.materialMem = null;
		}
	}

	/// <summary>
	/// Empties the FragmentCombine free list the same way fragmentBuf_PoolClear empties its list.
	/// </summary>
	void fragmentCombine_PoolClear()
	{
		lock (fragmentCombineLock)
		{
			while (fragmentCombineFree != null)
			{
				var cur = fragmentCombineFree;
				fragmentCombineFree = cur.next;
				cur.next = null;
			}
		}
	}

	/// <summary>
	/// A diagnostic. It reads the Stopwatch 100 times, sleeping 1 ms between reads, and logs any
	/// negative elapsed value. It then busy-waits until Environment.TickCount changes and logs the
	/// size of that step in seconds.
	/// </summary>
	void checkTimer()
	{
		var sw = new Stopwatch();
		sw.Start();

		int ret0;
		for (var i = 0; i < 100; ++i)
		{
			var e0 = sw.ElapsedMilliseconds;
			if (e0 < 0)
			{
				DebugConsole.Log("SceneBuilder: BAD BIOS {0}", e0);
			}

			Thread.Sleep(1);
		}

		var t0 = Environment.TickCount;
		while (true)
		{
			int t1 = Environment.TickCount;
			if (t1 != t0)
			{
				ret0 = t1;
				break;
			}
		}

		DebugConsole.Log("SceneBuilder: Environment.TickCount Min Interval: {0}[sec]", (ret0 - t0) * 0.001f);

	}

	/// <summary>
	/// Swaps pixel (x, y) with (width-1-x, height-1-y) for the rows in the lower half, turning the
	/// image by half a turn. Example: in a 4x2 image, index 0 swaps with index 7 and index 1 with
	/// index 6.
	/// </summary>
	public static Color32[] FlipPixels(Texture2D source)
	{
		Color32[] pixels = source.GetPixels32();
		for (int x = 0; x < source.width; x++)
		{
			for (int y = 0; y < source.height / 2; y++)
			{
				int pix1 = y * source.width + x;
				int pix2 = (source.height - y - 1) * source.width + (source.width - x - 1);
				Color32 tmpColor = pixels[pix2];
				Color32 color = pixels[pix1];
				pixels[pix2] = color;
				pixels[pix1] = tmpColor;
			}
		}

		return pixels;
	}

	/// <summary>
	/// Writes the flipped pixels back into the same texture and uploads it, so the caller's texture
	/// is changed in place and returned.
	/// </summary>
	public static Texture2D FlipTexture(Texture2D source)
	{
		Color32[] pixels = FlipPixels(source);

		source.SetPixels32(pixels);
		source.Apply();
		return source;
	}

	/// <summary>
	/// Smears the highest set bit of x-1 into every lower bit, then adds one. Example: 5 -&gt; 4
	/// -&gt; 7 -&gt; 8, and 8 stays 8. In unchecked arithmetic, 0 wraps to 0xffffffff and then back
	/// to 0, and inputs above 2^31 also return 0.
	/// </summary>
	public static uint NextPOT(uint x)
	{
		--x;
		x |= x >> 1;
		x |= x >> 2;
		x |= x >> 4;
		x |= x >> 8;
		x |= x >> 16;
		return x + 1;
	}

	/// <summary>
	/// Builds a rotation matrix using s = 2/|q|², so a quaternion that is not normalized still
	/// gives a pure rotation. A zero quaternion gives the identity, because s is then 0.
	/// </summary>
	mat4 Matrix4x4FromQuat(quat q)
	{
		float xx2 = q.x * q.x;
		float yy2 = q.y * q.y;
		float zz2 = q.z * q.z;
		float ww2 = q.w * q.w;
		float l = xx2 + yy2 + zz2 + ww2;
		float s = l > 0.0 ? 2.0f / l : 0;

		float xs = q.x * s, ys = q.y * s, zs = q.z * s;
		float wx = q.w * xs, wy = q.w * ys, wz = q.w * zs;
		float xx = q.x * xs, xy = q.x * ys, xz = q.x * zs;
		float yy = q.y * ys, yz = q.y * zs, zz = q.z * zs;

		mat4 m;

		m.m00 = 1.0f - (yy + zz); m.m01 = xy - wz; m.m02 = xz + wy; m.m03 = 0.0f;
		m.m10 = xy + wz; m.m11 = 1.0f - (xx + zz); m.m12 = yz - wx; m.m13 = 0.0f;
		m.m20 = xz - wy; m.m21 = yz + wx; m.m22 = 1.0f - (xx + yy); m.m23 = 0.0f;
		m.m30 = 0.0f; m.m31 = 0.0f; m.m32 = 0.0f; m.m33 = 1.0f;

		return m;
	}

	/// <summary>
	/// Negates only m01, m02, m10 and m20, the 3x3 entries that pair the first axis with another
	/// axis. For the rotation part this matches mirroring across the first axis on both sides;
	/// translation and the last row are left unchanged.
	/// </summary>
	mat4 Matrix4x4ChangeSign(mat4 m)
	{
		m.m00 *= 1;
		m.m01 *= -1;
		m.m02 *= -1;

		m.m10 *= -1;
		m.m11 *= 1;
		m.m12 *= 1;

		m.m20 *= -1;
		m.m21 *= 1;
		m.m22 *= 1;

		return m;
	}

	/// <summary>
	/// A Möller–Trumbore style test. det near zero means the ray is parallel to the triangle. t2
	/// and i1 are the barycentric weights of v1 and v2 and are rejected outside the triangle.
	/// backface is set when det is negative. t is written before the final t &gt; 0 check, so it
	/// may hold a value even when false is returned.
	/// </summary>
	static bool intersectRayTriangle(ref Ray ray, ref vec3 v0, ref vec3 v1, ref vec3 v2, ref float t, ref bool backface)
	{
		vec3 u, v, e1, e2, h;
		float det, inv_det, t2, i1;

		e1 = v1 - v0;
		e2 = v2 - v0;

		h = vec3.Cross(ray.direction, e2);
		det = vec3.Dot(e1, h);

		if (det > -Mathf.Epsilon && det < Mathf.Epsilon)
			return false;

		inv_det = 1.0f / det;
		u = ray.origin - v0;
		t2 = vec3.Dot(u, h) * inv_det;

		if (t2 < 0.0 || t2 > 1.0)
			return false;

		v = vec3.Cross(u, e1);
		i1 = vec3.Dot(ray.direction, v) * inv_det;

		if (i1 < 0.0 || (t2 + i1) > 1.0)
			return false;

		t = vec3.Dot(e2, v) * inv_det;
		backface = (det < Mathf.Epsilon);
		return t > 0.0f;
	}

	/// <summary>
	/// Intersects the ray with the triangle's plane first, then checks the hit point with
	/// barycentric coordinates. dist is written only on success.
	/// </summary>
	static bool IntersectRayTriangle(Ray ray, vec3 p0, vec3 p1, vec3 p2, ref float dist)
	{
		// Find vectors for two edges sharing v[0]
		vec3 edge1 = p1 - p0;
		vec3 edge2 = p2 - p0;

		// Triangle normal
		vec3 h = Vector3.Cross(edge1, edge2);

		// Degenerate triangle
		if (h.sqrMagnitude <= Mathf.Epsilon)
			return false;

		// Normalizing makes t = a / f a distance along ray.direction, independent of the
		// triangle's size.
		h.Normalize();

		vec3 p = ray.origin - p0;

		float a = -Vector3.Dot(h, p);
		float f = Vector3.Dot(h, ray.direction);
		if (Mathf.Abs(f) <= Mathf.Epsilon)
			return false;

		float t = a / f;
		if (t < 0.0f)
			return false;

		vec3 x = ray.origin + t * ray.direction; // Intersection point

		float dot00 = Vector3.Dot(edge1, edge1);
		float dot01 = Vector3.Dot(edge1, edge2);
		float dot11 = Vector3.Dot(edge2, edge2);

		vec3 v2 = x - p0;
		float dot02 = Vector3.Dot(v2, edge1);
		float dot12 = Vector3.Dot(v2, edge2);

		// The divisor is the negative of the usual Gram determinant, and the numerators are
		// negated to match, so u is the weight of edge1 and v the weight of edge2.
		float divisior = dot01 * dot01 - dot00 * dot11;
		// Compute barycentric coordinates
		float u = (dot01 * dot12 - dot11 * dot02) / divisior;
		if (u < 0.0f || u > 1.0f)
			return false;
		float v = (dot01 * dot02 - dot00 * dot12) / divisior;
		if (v < 0.0f || u + v > 1.0f)
			return false;

		dist = t; return true;
	}



	// code base:
	//  http://www.geometrictools.com/LibFoundation/Distance/Distance.html

	static bool intersectRaySphere(Ray ray, vec3 center, float radius, ref float t)
	{
		// Solves |o + t·d - c|² = r² as a·t² + b·t + c = 0. The direction need not be unit length.
		float a = Vector3.Dot(ray.direction, ray.direction);
		vec3 s0_r0_xlt = ray.origin - center;
		float b = 2.0f * Vector3.Dot(ray.direction, s0_r0_xlt);
		float c = Vector3.Dot(s0_r0_xlt, s0_r0_xlt) - (radius * radius);
		float det = b * b - 4.0f * a * c;
		if (det < 0)
			return false;

		det = Mathf.Sqrt(det);
		// q takes the sign of -b so that -b ± det never subtracts nearly equal numbers. The two
		// roots are then q/a and c/q.
		float q;
		if (b < 0)
			q = (-b - det) / 2.0f;
		else
			q = (-b + det) / 2.0f;

		float u1 = q / a;
		float u2 = c / q;
		if (u1 > u2)
		{
			float ut = u1;
			u1 = u2;
			u2 = ut;
		}

		// When both roots are negative, the sphere lies behind the ray.
		if (u2 < 0)
			return false;

		// When the origin lies inside the sphere (u1 < 0 <= u2), the hit is reported at t = 0.
		if (u1 < 0)
		{
			t = 0;
			return true;
		}

		t = u1;
		return true;
	}

	// Returns the nearest point on the segment defined by the points line0 and line1 relative to point. 
	public static Vector3 nearestPointInLineSegment(in Vector3 point, in Vector3 line0, in Vector3 line1)
	{
		// Projects point onto the segment and clamps the parameter to [0, 1]. Example: line0 =
		// (0,0,0), line1 = (2,0,0), point = (3,1,0) gives dp = 6/4 = 1.5, clamped to 1, so the
		// result is (2,0,0). A zero-length segment returns line0.
		Vector3 res;
		Vector3 linedir = line1 - line0; 
		if (linedir.x == 0 && linedir.y == 0 && linedir.z == 0) 
		{
			res = line0;
		} 
		else 
		{ 
			float dp = vec3.Dot(point - line0, linedir) / vec3.Dot(linedir, linedir); 
			if (dp < 0) 
				dp = 0; 
			else if (dp > 1) 
				dp = 1; 
			res = line0 + linedir * dp; 
		} 
		return res;
	}


	// Returns the nearest point on the line defined by the points line0 and line1 relative to point. 
	public static Vector3 nearestPointInLine(in Vector3 point, in Vector3 line0, in Vector3 line1)
	{
		// Same projection as nearestPointInLineSegment but without clamping, so the result can lie
		// beyond either point.
		Vector3 res;
		Vector3 linedir = line1 - line0; 
		if (linedir.x == 0 && linedir.y == 0 && linedir.z == 0) 
		{
			res = line0;
		} 
		else 
		{ 
			float dp = vec3.Dot(point - line0, linedir) / vec3.Dot(linedir, linedir); 
			res = line0 + linedir * dp; 
		} 
		return res;

	}


	// Returns the point of the triangle defined by the points triangle0 to triangle2 nearest to point. 
	// if the triangle is degenerated, then it is treated as a segment 

	public static Vector3 nearestPointInTriangle(in Vector3 point, in Vector3 triangle0, in Vector3 triangle1, in Vector3 triangle2)
	{
		Vector3 res;
		res = default(Vector3);

		vec3 d10 = triangle1 - triangle0;
		vec3 d20 = triangle2 - triangle0;
		// A vertex equal to triangle0 leaves the segment triangle1-triangle2; d10 == d20 means
		// triangle1 equals triangle2. Collinear but distinct vertices use the longest of the three segments.
		if ((d10.x == 0 && d10.y == 0 && d10.z == 0) || (d20.x == 0 && d20.y == 0 && d20.z == 0))
		{
			res = nearestPointInLineSegment(in point, in triangle1, in triangle2);
		}
		else if (d10 == d20)
		{
			res = nearestPointInLineSegment(in point, in triangle0, in triangle1);
		}
		else if (vec3.Cross(d10, d20).sqrMagnitude == 0)
		{
			vec3 d21 = triangle2 - triangle1;
			if (d21.sqrMagnitude >= d10.sqrMagnitude && d21.sqrMagnitude >= d20.sqrMagnitude)
				res = nearestPointInLineSegment(in point, in triangle1, in triangle2);
			else if (d20.sqrMagnitude >= d10.sqrMagnitude)
				res = nearestPointInLineSegment(in point, in triangle0, in triangle2);
			else
				res = nearestPointInLineSegment(in point, in triangle0, in triangle1);
		}
		else
		{
			// v4, v5 and v6 are the feet of the perpendiculars from each vertex onto the opposite
			// edge's line. A negative dtN means point lies across that edge from vertex N, that
			// is, outside the triangle on that side.
			Vector3 v4 = nearestPointInLine(in triangle0, in triangle1, in triangle2);
			Vector3 v5 = nearestPointInLine(in triangle1, in triangle0, in triangle2);
			Vector3 v6 = nearestPointInLine(in triangle2, in triangle0, in triangle1);
			float dt0 = vec3.Dot(triangle0 - v4, point - v4);
			float dt1 = vec3.Dot(triangle1 - v5, point - v5);
			float dt2 = vec3.Dot(triangle2 - v6, point - v6);

			// first stays true only when point is inside or on all three edge half-spaces.
			// Otherwise the closest of the candidate edge points is kept.
			bool first = true;
			float distsq = 0;

			if (dt0 < 0)
			{
				Vector3 closest12 = nearestPointInLineSegment(in point, in triangle1, in triangle2);
				float distsq12 = (point - closest12).sqrMagnitude;
				if (first || distsq > distsq12)
				{
					first = false;
					distsq = distsq12;
					res = closest12;
				}
			}
			if (dt1 < 0)
			{
				Vector3 closest02 = nearestPointInLineSegment(in point, in triangle0, in triangle2);
				float distsq02 = (point - closest02).sqrMagnitude;
				if (first || distsq > distsq02)
				{
					first = false;
					distsq = distsq02;
					res = closest02;
				}
			}
			if (dt2 < 0)
			{
				Vector3 closest01 = nearestPointInLineSegment(in point, in triangle0, in triangle1);
				float distsq01 = (point - closest01).sqrMagnitude;
				if (first || distsq > distsq01)
				{
					first = false;
					distsq = distsq01;
					res = closest01;
				}
			}

			// Inside every edge: projects point onto the triangle's plane along the unnormalized
			// normal; mxy divides by |normal|² to make up for the missing normalization.
			if (first)
			{
				vec3 normal = vec3.Cross(d10, d20);
				vec3 tcd = point - triangle0;
				float mxy = vec3.Dot(normal, tcd) / vec3.Dot(normal, normal);
				res = point - normal * mxy;
			}
		}
		return res;
	}

	// positive distance
	static float DistSquaredLine3Segment3(in Segment3 mLine, in Segment3 mSegment, out vec3 mClosestPoint0, out vec3 mClosestPoint1, out float mLineParameter, out float mSegmentParameter)
	{
		vec3 kDiff = mLine.Center - mSegment.Center;
		float fA01 = -vec3.Dot(mLine.Direction, mSegment.Direction);
		float fB0 = vec3.Dot(kDiff, mLine.Direction);
		float fSqrDist = kDiff.sqrMagnitude;
		float fDet = Mathf.Abs(1f - fA01 * fA01);
		float fB1, fS, fT, fSqrDistance;

		if (fDet >= ZERO_TOLERANCE)
		{
			fB1 = -vec3.Dot(kDiff, mSegment.Direction);
			fT = fA01 * fB0 - fB1;
			float fExtDet = mSegment.Extent * fDet;

			// fT is the unnormalized segment parameter, so it is compared against Extent·fDet
			// before the division by fDet.
			if (fT >= -fExtDet)
			{
				if (fT <= fExtDet)  // region 0
				{
					float fInvDet = 1f / fDet;
					fS = (fA01 * fB1 - fB0) * fInvDet;
					fT *= fInvDet;
					fSqrDistance = fS * (fS + fA01 * fT + 2f * fB0) + fT * (fA01 * fS + fT + 2f * fB1) + fSqrDist;
				}
				else  // region 3
				{
					fT = mSegment.Extent;
					fS = -(fA01 * fT + fB0);
					fSqrDistance = -fS * fS + fT * (fT + 2f * fB1) + fSqrDist;
				}
			}
			else  // region 7
			{

				fT = -mSegment.Extent;
				fS = -(fA01 * fT + fB0);
				fSqrDistance = -fS * fS + fT * (fT + 2f * fB1) + fSqrDist;
			}
		}
		else
		{
			// lines are parallel
			fT = 0f;
			// With parallel lines every segment point is equally far, so the segment center (fT =
			// 0) is used.
			fS = -fB0;
			fSqrDistance = fB0 * fS + fSqrDist;
		}

		mClosestPoint0 = mLine.Center + fS * mLine.Direction;
		mClosestPoint1 = mSegment.Center + fT * mSegment.Direction;
		mLineParameter = fS;
		mSegmentParameter = fT;

		// Rounding in the expanded quadratic can give a tiny negative value; it is clamped so
		// callers never see a negative squared distance.
		if (fSqrDistance < 0)
			fSqrDistance = 0;

		return fSqrDistance;
	}

	/// <summary>
	/// Returns 0 for zero input instead of infinity, so a zero vector yields zero components rather
	/// than infinities. Negative input still gives NaN.
	/// </summary>
	static float InvSqrt(float value)
	{
		if (value != 0f)
		{
			return 1 / Mathf.Sqrt(value);
		}
		return 0f;
	}

	/// <summary>
	/// Normalizes using the larger of |w.x| and |w.y| to avoid dividing by a near-zero length. The
	/// first output is the unit vector perpendicular to w with one zero component; the second is w
	/// × that vector. For unit w the three vectors form an orthonormal basis.
	/// </summary>
	static void GenerateComplementBasis(out Vector3 _u, out Vector3 _v, in Vector3 w)
	{
		float invLength;
		Vector3 v;
		v = default(Vector3);
		Vector3 u;
		u = default(Vector3);

		if (Mathf.Abs(w.x) >= Mathf.Abs(w.y))
		{
			invLength = InvSqrt(w.x * w.x + w.z * w.z);
			v.x = -w.z * invLength;
			v.y = 0f;
			v.z = +w.x * invLength;
			u.x = w.y * v.z;
			u.y = w.z * v.x - w.x * v.z;
			u.z = -w.y * v.x;
		}
		else
		{
			invLength = InvSqrt(w.y * w.y + w.z * w.z);
			v.x = 0f;
			v.y = +w.z * invLength;
			v.z = -w.y * invLength;
			u.x = w.y * v.z - w.z * v.y;
			u.y = -w.x * v.z;
			u.z = w.x * v.y;
		}

		_u = v;
		_v = u;
	}

	/// <summary>
	/// Computes the triangle's edges from vertex 0 and its unit normal, then calls the overload
	/// that takes them precomputed.
	/// </summary>
	static float DistSquaredLine3Triangle3(in Segment3 mLine, in TriangleVertices mTriangle, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter)
	{
		Vector3 edge0, edge1;

		TriangleVertices t = mTriangle;
		edge0 = t[1] - t[0];
		t = mTriangle;
		edge1 = t[2] - t[0];

		vec3 normal = vec3.Cross(edge0, edge1);
		normal.Normalize();

		return DistSquaredLine3Triangle3(in mLine, in mTriangle, in edge0, in edge1, in normal, out mClosestPoint0, out mClosestPoint1, out mLineParameter);
	}

	static float DistSquaredLine3Triangle3(in Segment3 mLine, in TriangleVertices mTriangle, in Vector3 edge0, in Vector3 edge1, in Vector3 normal, out Vector3 mClosestPoint0, out Vector3 mClosestPoint1, out float mLineParameter)
	{
		// Start value for the edge search. If every edge distance is 1e10 or more, the outputs
		// stay at their defaults.
		const float maxDist = 1e10f;

		Vector3 diff, axis1, axis2;

		float dnormal = vec3.Dot(normal, mLine.Direction);
		if (Mathf.Abs(dnormal) > ZERO_TOLERANCE)
		{
			// The line intersects the plane of the triangle.  Determine whether the
			// line intersects the triangle using barycentric coordinates.

			diff = mLine.Center - mTriangle[0];
			// Projecting onto two axes perpendicular to the line removes the line parameter. This
			// leaves a 2x2 system for the barycentric weights b1 and b2 of the point where the
			// line meets the plane.
			GenerateComplementBasis(out axis1, out axis2, in mLine.Direction);
			float DdE0 = vec3.Dot(axis1, edge0);
			float DdE1 = vec3.Dot(axis1, edge1);
			float DdDiff = vec3.Dot(axis1, diff);
			float E0DE1 = vec3.Dot(axis2, edge0);
			float E0DE2 = vec3.Dot(axis2, edge1);
			float E0DDiff = vec3.Dot(axis2, diff);
			float invDet = 1f / (DdE0 * E0DE2 - DdE1 * E0DE1);

			float b1 = (E0DE2 * DdDiff - DdE1 * E0DDiff) * invDet;
			float b2 = (DdE0 * E0DDiff - E0DE1 * DdDiff) * invDet;
			float b0 = 1f - b1 - b2;

			if (b0 >= 0f && b1 >= 0f && b2 >= 0f)
			{
				// The line intersects the triangle.

				float DdN = vec3.Dot(mLine.Direction, edge0);
				float DdQ = vec3.Dot(mLine.Direction, edge1);
				float DiffN = vec3.Dot(mLine.Direction, diff);
				// With a unit direction this is the signed distance along the line from Center to
				// the hit point, and the squared distance returned is exactly 0.
				mLineParameter = b1 * DdN + b2 * DdQ - DiffN;
				mClosestPoint0 = mLine.Center + mLineParameter * mLine.Direction;
				mClosestPoint1 = mTriangle[0] + b1 * edge0 + b2 * edge1;
				return 0;
			}
		}

		// Either (1) the line is not parallel to the triangle and the point of
		// intersection of the line and the plane of teh triangle is outside the
		// triangle or (2) the line and triangle are parallel.  Regardless, the
		// closest point on the triangle is on an edge of the triangle.  Compare
		// the line to all three edges of the triangle.

		float dmin = maxDist;
		mClosestPoint0 = default(Vector3);
		mClosestPoint1 = default(Vector3);
		mLineParameter = 0;

		// k0 trails k1 by one vertex, so the loop visits the edges 2-0, 0-1 and 1-2, each turned
		// into a centered Segment3 with half-length Extent.
		int k0 = 2;
		for (int k1 = 0; k1 < 3; k1++)
		{
			Segment3 segment;
			segment = default(Segment3);

			TriangleVertices triangle = mTriangle;
			vec3 t0 = triangle[k0];
			triangle = mTriangle;
			segment.Center = 0.5f * (t0 + triangle[k1]);

			triangle = mTriangle;
			vec3 t1 = triangle[k1];
			triangle = mTriangle;
			segment.Direction = t1 - triangle[k0];

			segment.Extent = 0.5f * segment.Direction.magnitude;
			segment.Direction.Normalize();

			segment.ComputeEndPoints();

			Vector3 closestPoint0, closestPoint1;
			float lineParameter;
			float sqrDistance = DistSquaredLine3Segment3(in mLine, in segment, out closestPoint0, out closestPoint1, out lineParameter, out _);
			if (sqrDistance < dmin)
			{
				mClosestPoint0 = closestPoint0;
				mClosestPoint1 = closestPoint1;
				dmin = sqrDistance;
				mLineParameter = lineParameter;
			}

			k0 = k1;
		}

		return dmin;
	}


	/// <summary>
	/// Reads its segment and triangle from the static fields cur_segment_for_nearestSegment and
	/// cur_triangle_for_nearestSegment, which must be set before the call. It returns the triangle
	/// point and puts the segment point in mClosestPoint.
	/// </summary>
	static Vector3 nearestSegment3Triangle3(in Vector3 edge0, in Vector3 edge1, in Vector3 normal, out Vector3 mClosestPoint)
	{
		Vector3 closestPoint0, closestPoint1;
		float lineParam;

		DistSquaredLine3Triangle3(in cur_segment_for_nearestSegment, in cur_triangle_for_nearestSegment, in edge0, in edge1, in normal, out closestPoint0, out closestPoint1, out lineParam);

		Vector3 t;
		// A line parameter within ±Extent means the closest line point lies on the segment.
		// Otherwise the endpoint on that side (P1 for positive) is used and the nearest triangle
		// point to it is looked up.
		if (Mathf.Abs(lineParam) <= cur_segment_for_nearestSegment.Extent)
		{
			mClosestPoint = closestPoint0;
			return closestPoint1;
		}
		else
		{
			mClosestPoint = (lineParam > 0) ? cur_segment_for_nearestSegment.P1 : cur_segment_for_nearestSegment.P0;
			t = cur_triangle_for_nearestSegment[0];
			var t1 = cur_triangle_for_nearestSegment[1];
			var t2 = cur_triangle_for_nearestSegment[2];
			return nearestPointInTriangle(in mClosestPoint, in t, in t1, in t2);
		}
	}


	/// <summary>
	/// Same logic as nearestSegment3Triangle3, but the segment and triangle come from the arguments
	/// instead of static fields.
	/// </summary>
	public static Vector3 nearestSegment3Triangle3_NO_STATIC_PARAMS(in Segment3 segment, in TriangleVertices triangle, out Vector3 mClosestPoint)
	{
		Vector3 closestPoint0, closestPoint1;
		float lineParam;

		TriangleVertices t = triangle;
		Vector3 edge0 = t[1] - t[0];
		t = triangle;
		Vector3 edge1 = t[2] - t[0];
		vec3 normal = vec3.Cross(edge0, edge1);
		Vector3 normal_n = normal.normalized;

		DistSquaredLine3Triangle3(in segment, in triangle, in edge0, in edge1, in normal_n, out closestPoint0, out closestPoint1, out lineParam);

		Vector3 t1, t2, t3;
		if (Mathf.Abs(lineParam) <= segment.Extent)
		{
			mClosestPoint = closestPoint0;
			return closestPoint1;
		}
		else
		{
			mClosestPoint = (lineParam > 0) ? segment.P1 : segment.P0;
			t = triangle;
			t1 = t[0];
			t = triangle;
			t2 = t[1];
			t = triangle;
			t3 = t[2];
			return nearestPointInTriangle(in mClosestPoint, in t1, in t2, in t3);
		}
	}

	/// <summary>
	/// The line direction is n1 × n2 and is not normalized here. A point is found by moving from
	/// plane2Position along ldir, which lies in plane 2 and is perpendicular to the line, until it
	/// meets plane 1. For nearly parallel planes, where |n1·ldir| &lt;= 0.006, false is returned
	/// and linePoint stays at zero.
	/// </summary>
	bool PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, Vector3 plane1Normal, Vector3 plane1Position, Vector3 plane2Normal, Vector3 plane2Position)
	{
		linePoint = Vector3.zero;
		lineVec = Vector3.zero;

		//We can get the direction of the line of intersection of the two planes by calculating the
		//cross product of the normals of the two planes. Note that this is just a direction and the line
		//is not fixed in space yet.

		lineVec = Vector3.Cross(plane1Normal, plane2Normal);

		//Next is to calculate a point on the line to fix it's position. This is done by finding a vector from
		//the plane2 location, moving parallel to it's plane, and intersecting plane1. To prevent rounding
		//errors, this vector also has to be perpendicular to lineDirection. To get this vector, calculate
		//the cross product of the normal of plane2 and the lineDirection.		

		Vector3 ldir = Vector3.Cross(plane2Normal, lineVec);

		float numerator = Vector3.Dot(plane1Normal, ldir);

		if (Mathf.Abs(numerator) > 0.006f)
		{
			Vector3 plane1ToPlane2 = plane1Position - plane2Position;
			float t = Vector3.Dot(plane1Normal, plane1ToPlane2) / numerator;
			linePoint = plane2Position + t * ldir;

			return true;
		}

		return false;
	}

	/// <summary>
	/// Finds a point on each plane by casting from the world origin along its normal. If that cast
	/// fails, the opposite direction is tried, giving the plane point nearest the origin. On
	/// success the line direction is normalized.
	/// </summary>
	private bool intersectPlanes(Plane plane0, Plane plane1, ref Ray line)
	{
		// Some point on the plane
		Ray ray = new Ray(Vector3.zero, plane0.normal);
		float t0;
		if (!plane0.Raycast(ray, out t0))
		{
			ray = new Ray(Vector3.zero, -plane0.normal);
			plane0.Raycast(ray, out t0);
		}
		Vector3 position0 = ray.GetPoint(t0);

		ray = new Ray(Vector3.zero, plane1.normal);
		float t1;
		if (!plane1.Raycast(ray, out t1))
		{
			ray = new Ray(Vector3.zero, -plane1.normal);
			plane1.Raycast(ray, out t1);
		}
		Vector3 position1 = ray.GetPoint(t1);


		bool res = PlanePlaneIntersection(out Vector3 linePoint, out Vector3 lineVec, plane0.normal, position0, plane1.normal, position1);
		if(res)
		{
			lineVec.Normalize();
		}
		line = new Ray(linePoint, lineVec);
		return res;
	}

	/// <summary>
	/// Keeps the frustum planes that do not face along fromSun, and swaps the far plane for one at
	/// shadowDistance. Each facing plane is replaced by planes through its edges with the kept
	/// neighbours, built to contain the fromSun direction. The result comes from a shared list that
	/// is cleared on each call.
	/// </summary>
	private Plane[] makePlanesForShadows(Plane[] frustumPlanes, float minDistance, float shadowDistance,
			Vector3 camPos, Vector3 fromSun)
	{
		var planes_res = makePlanes_res;
		planes_res.Clear();

		// make frustum planes list and calculate shadow frustum far plane
		var frustum_planes = makePlanes_frustum;
		// The loop below treats slot (i0 + 3) % 6 as the plane opposite slot i0, so this
		// reordering decides which pairs count as opposite.
		frustum_planes[0] = frustumPlanes[4];
		frustum_planes[1] = frustumPlanes[3];
		frustum_planes[2] = frustumPlanes[1];
		frustum_planes[3] = frustumPlanes[5];
		frustum_planes[4] = frustumPlanes[2];
		frustum_planes[5] = frustumPlanes[0];

		Ray direction = new Ray(camPos, frustum_planes[0].normal);
		Vector3 pos_underground = direction.GetPoint(shadowDistance);
		// A point halfway along the shadow range, used as the inside point when orienting each new
		// plane.
		Vector3 pos_middle = direction.GetPoint((minDistance + shadowDistance) * 0.5f);

		var far_plane = new Plane(frustum_planes[3].normal, pos_underground);
		frustum_planes[3] = far_plane;
		var planes_change = makePlanes_change;
		for (int i = 0; i < 6; i++)
		{
			//check if it visible on light
			float dt = Vector3.Dot(frustum_planes[i].normal, fromSun);
			planes_change[i] = dt > ZERO_TOLERANCE;
			if (!planes_change[i])
			{
				planes_res.Add(frustum_planes[i]);
			}
		}

		for (int i0 = 0; i0 < 6; i0++)
		{
			//remake invisible planes 
			if (false == planes_change[i0])
				continue;

			int i2 = (i0 + 3) % 6;
			for (int i = 0; i < 6; i++)
			{
				if (i == i0 || i == i2 || planes_change[i])
					continue;

				Ray tmpRay;
				tmpRay = new Ray();
				// Skips edges that are nearly parallel to fromSun, because the three points below
				// would then be nearly collinear.
				if (intersectPlanes(frustum_planes[i0], frustum_planes[i], ref tmpRay) && Mathf.Abs(Vector3.Dot(tmpRay.direction, fromSun)) < 0.999999f)
				{
					var vert_up = tmpRay.GetPoint(1);
					var vert_lt = tmpRay.origin + fromSun;
					Plane frustum_plane = new Plane(tmpRay.origin,
						vert_up, vert_lt);

					// Skips a new plane that nearly coincides with the neighbour plane it was
					// built from.
					if (Mathf.Abs(Vector3.Dot(frustum_plane.normal, frustum_planes[i].normal)) < 0.999999f)
					{
						// Flips the plane so pos_middle is on its positive side, matching how the
						// kept frustum planes face.
						if (!frustum_plane.GetSide(pos_middle))
						{
							frustum_plane = new Plane(-frustum_plane.normal,
								-frustum_plane.distance);
						}

						planes_res.Add(frustum_plane);
					}
				}
			}
		}

		return planes_res.ToArray();
	}
	/// <summary>
	/// The handle is created by GCHandleAlloc on the first read and the same handle is returned
	/// afterwards.
	/// </summary>
	static GCHandle intersectHandle {
		get {
			if(!_intersectHandleInited) {
				_intersectHandle = GCHandleAlloc(_intersectArgs);
				_intersectHandleInited = true;
			}

			return _intersectHandle;
		}
	}

	/// <summary>
	/// Treats center, r and h as an upright capsule whose axis runs dist above and below the
	/// center. Example: h = 2, r = 0.5 gives dist = 0.5. When h/2 &lt; r, dist is clamped to 0 and
	/// the shape is a sphere.
	/// </summary>
	public bool NearestPointInTrianglesCollected(vec3 center, float r, float h, out vec3 nearest)
	{
		var dist = h * 0.5f - r;
		if (dist < 0)
		{
			dist = 0;
		}

		var top = new vec3(center.x, center.y + dist, center.z);
		var bottom = new vec3(center.x, center.y - dist, center.z);

		if (Clipping && IsSectionClipping)
		{
			if (IsClippingCube)
			{
				var clippingBoxes = clippingBoxPlanes;
				for (int i = 0, numBoxes = clippingBoxes.Count; i < numBoxes; i++)
				{
					var curPlane = clippingBoxes[i];

					float dt0 = vec3.Dot(curPlane.normal, top) + curPlane.distance;
					float dt1 = vec3.Dot(curPlane.normal, bottom) + curPlane.distance;

					// Rejects the query unless both axis ends are at least r on the negative side
					// of every box plane. Example: dt0 = -0.2 with r = 0.5 fails, because -0.2 >
					// -0.5.
					if (dt0 > -r || dt1 > -r)
					{
						nearest = default;
						return false;
					}
				}
			}
			else
			{
				var plane = ClippingPlane;
				float dt0 = vec3.Dot(plane.normal, top) + plane.distance;
				float dt1 = vec3.Dot(plane.normal, bottom) + plane.distance;

				if (dt0 > -r || dt1 > -r)
				{
					nearest = default;
					return false;
				}
			}
		}

		return nearestPointInTrianglesCollected(top, bottom, r, out nearest);
	}

	/// <summary>
	/// With section clipping on, cuts the ray's segment [origin, origin + distance·dir] by the
	/// clipping planes. It then casts only along the part that is left and reports the hit distance
	/// from the original ray origin.
	/// </summary>
	public bool RaycastCollected(Ray ray, out RaycastHitObj hit, float distance)
	{
		if (Clipping && IsSectionClipping)
		{
			// intersect segment with list of planes
			if (IsClippingCube)
			{
				var clippingBoxes = clippingBoxPlanes;
				var origin = ray.origin;
				var end = ray.GetPoint(distance);
				bool noClipping = true;
				for (int i = 0, numBoxes = clippingBoxes.Count; i < numBoxes; i++)
				{
					var curPlane = clippingBoxes[i];
					vec3 segmentBorder0;
					vec3 segmentBorder1;
					// Planes are applied in turn, so each later plane cuts the piece already cut
					// by the earlier ones. EMPTY at any plane ends the query with no hit.
					switch (clippingSegmentPlane(origin, end, curPlane, out segmentBorder0, out segmentBorder1))
					{
						case ClippingSegmentPlaneType.NO_CLIP:
							continue;
						case ClippingSegmentPlaneType.EMPTY:
							{
								hit = default;
								return false;
							}
						case ClippingSegmentPlaneType.SEGMENT:
							break;
					}

					noClipping = false;
					origin = segmentBorder0;
					end = segmentBorder1;
				}

				if (noClipping)
				{
					return raycastCollected(ray, out hit, distance);
				}

				var clippiedDir = end - origin;
				float clippiedDist = clippiedDir.magnitude;
				clippiedDir.Normalize();
				var newRay = new Ray(origin, clippiedDir);
				if (raycastCollected(newRay, out hit, clippiedDist))
				{
					// The cast started at the clipped origin, so the distance is measured again
					// from the caller's ray origin.
					var resultDir = hit.point - ray.origin;
					hit.distance = resultDir.magnitude;
					return true;
				}
				return false;
			}

			// Single clipping plane case: NO_CLIP falls through to the plain cast below, and EMPTY
			// and SEGMENT mirror the box handling.
			var _origin = ray.origin;
			var _end = ray.GetPoint(distance);

			vec3 _borderOrigin;
			vec3 _borderEnd;
			var _clippingSegmentPlane = clippingSegmentPlane(_origin, _end, ClippingPlane, out _borderOrigin, out _borderEnd);

			switch (_clippingSegmentPlane)
			{
				case ClippingSegmentPlaneType.NO_CLIP:
					break;
				case ClippingSegmentPlaneType.EMPTY:
					{
						hit = default;
						return false;
					}
				case ClippingSegmentPlaneType.SEGMENT:
					{
						var clippiedDir = _borderEnd - _borderOrigin;
						float clippiedDist = clippiedDir.magnitude;
						clippiedDir.Normalize();
						var newRay = new Ray(_borderOrigin, clippiedDir);
						if (raycastCollected(newRay, out hit, clippiedDist))
						{
							var resultDir = hit.point - ray.origin;
							hit.distance = resultDir.magnitude;
							return true;
						}
						return false;
					}
			}
		}

		return raycastCollected(ray, out hit, distance);
	}
}
