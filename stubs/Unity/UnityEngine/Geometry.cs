// Stand-in for the Unity engine (UnityEngine): Rect, RectInt, RangeInt, RectOffset, Bounds, Ray, Plane,
// GeometryUtility, and the physics queries (ray casts against the box and sphere colliders in the scene).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	public struct Rect : IEquatable<Rect>
	{
		float m_XMin, m_YMin, m_Width, m_Height;

		public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
		public Rect(Vector2 position, Vector2 size) { m_XMin = position.x; m_YMin = position.y; m_Width = size.x; m_Height = size.y; }
		public Rect(Rect source) { this = source; }

		public static Rect zero => new Rect(0f, 0f, 0f, 0f);
		public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

		public float x { get => m_XMin; set => m_XMin = value; }
		public float y { get => m_YMin; set => m_YMin = value; }
		public float width { get => m_Width; set => m_Width = value; }
		public float height { get => m_Height; set => m_Height = value; }
		public Vector2 position { get => new Vector2(m_XMin, m_YMin); set { m_XMin = value.x; m_YMin = value.y; } }
		public Vector2 size { get => new Vector2(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }
		public Vector2 center
		{
			get => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
			set { m_XMin = value.x - m_Width / 2f; m_YMin = value.y - m_Height / 2f; }
		}
		public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
		public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
		/// <summary>
		/// xMin and yMin give the smaller edge and xMax and yMax the larger one, so a negative
		/// width or height reads as its mirror; Unity returns m_XMin and m_XMin + m_Width as
		/// stored, so there the edges can be swapped.
		/// </summary>
		public float xMin { get => Math.Min(m_XMin, m_XMin + m_Width); set { float old = xMax; m_XMin = value; m_Width = old - m_XMin; } }
		public float yMin { get => Math.Min(m_YMin, m_YMin + m_Height); set { float old = yMax; m_YMin = value; m_Height = old - m_YMin; } }
		public float xMax { get => Math.Max(m_XMin, m_XMin + m_Width); set => m_Width = value - m_XMin; }
		public float yMax { get => Math.Max(m_YMin, m_YMin + m_Height); set => m_Height = value - m_YMin; }

		public void Set(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }

		public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));
		/// <summary>
		/// allowInverse is ignored; because the edges are already ordered, every call acts like
		/// Unity's allowInverse true.
		/// </summary>
		public bool Contains(Vector3 point, bool allowInverse) => Contains(point);
		public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
		/// <summary>
		/// As with Contains, allowInverse is ignored and every rect counts as ordered.
		/// </summary>
		public bool Overlaps(Rect other, bool allowInverse) => Overlaps(other);

		public static Vector2 PointToNormalized(Rect rectangle, Vector2 point) => new Vector2(
			Mathf.InverseLerp(rectangle.x, rectangle.xMax, point.x), Mathf.InverseLerp(rectangle.y, rectangle.yMax, point.y));

		public static bool operator ==(Rect a, Rect b) => a.m_XMin == b.m_XMin && a.m_YMin == b.m_YMin && a.m_Width == b.m_Width && a.m_Height == b.m_Height;
		public static bool operator !=(Rect a, Rect b) => !(a == b);
		public bool Equals(Rect other) => this == other;
		public override bool Equals(object other) => other is Rect r && Equals(r);
		public override int GetHashCode() => m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
	}

	public struct RectInt : IEquatable<RectInt>
	{
		int m_XMin, m_YMin, m_Width, m_Height;

		public RectInt(int xMin, int yMin, int width, int height) { m_XMin = xMin; m_YMin = yMin; m_Width = width; m_Height = height; }

		public int x { get => m_XMin; set => m_XMin = value; }
		public int y { get => m_YMin; set => m_YMin = value; }
		public int width { get => m_Width; set => m_Width = value; }
		public int height { get => m_Height; set => m_Height = value; }
		public int xMin { get => Math.Min(m_XMin, m_XMin + m_Width); set { int old = xMax; m_XMin = value; m_Width = old - m_XMin; } }
		public int yMin { get => Math.Min(m_YMin, m_YMin + m_Height); set { int old = yMax; m_YMin = value; m_Height = old - m_YMin; } }
		public int xMax { get => Math.Max(m_XMin, m_XMin + m_Width); set => m_Width = value - m_XMin; }
		public int yMax { get => Math.Max(m_YMin, m_YMin + m_Height); set => m_Height = value - m_YMin; }
		public bool Contains(Vector2Int position) => position.x >= xMin && position.y >= yMin && position.x < xMax && position.y < yMax;

		public bool Equals(RectInt other) => m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
		public override bool Equals(object other) => other is RectInt r && Equals(r);
		public override int GetHashCode() => m_XMin ^ (m_Width << 2) ^ (m_YMin >> 2) ^ (m_Height >> 1);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0}, y:{1}, width:{2}, height:{3})", x, y, width, height);
	}

	public struct RangeInt
	{
		public int start;
		public int length;
		public RangeInt(int start, int length) { this.start = start; this.length = length; }
		public int end => start + length;
	}

	[Serializable]
	public class RectOffset
	{
		public int left { get; set; }
		public int right { get; set; }
		public int top { get; set; }
		public int bottom { get; set; }
		public int horizontal => left + right;
		public int vertical => top + bottom;

		public RectOffset() { }
		public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

		public Rect Add(Rect rect) => Rect.MinMaxRect(rect.xMin - left, rect.yMin - top, rect.xMax + right, rect.yMax + bottom);
		public Rect Remove(Rect rect) => Rect.MinMaxRect(rect.xMin + left, rect.yMin + top, rect.xMax - right, rect.yMax - bottom);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RectOffset (l:{0} r:{1} t:{2} b:{3})", left, right, top, bottom);
	}

	public struct Bounds : IEquatable<Bounds>
	{
		Vector3 m_Center;
		Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

		public Vector3 center { get => m_Center; set => m_Center = value; }
		public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
		public Vector3 extents { get => m_Extents; set => m_Extents = value; }
		public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
		public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }

		public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
		public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
		public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }
		public void Expand(float amount) { amount *= 0.5f; m_Extents += new Vector3(amount, amount, amount); }
		public void Expand(Vector3 amount) { m_Extents += amount * 0.5f; }
		public bool Contains(Vector3 point)
		{
			var mn = min; var mx = max;
			return point.x >= mn.x && point.x <= mx.x && point.y >= mn.y && point.y <= mx.y && point.z >= mn.z && point.z <= mx.z;
		}
		public bool Intersects(Bounds bounds)
		{
			var a0 = min; var a1 = max; var b0 = bounds.min; var b1 = bounds.max;
			return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
		}
		public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));
		public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;
		public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
		public bool IntersectRay(Ray ray, out float distance)
		{
			float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
			var mn = min; var mx = max;
			for (int i = 0; i < 3; i++)
			{
				float o = ray.origin[i], d = ray.direction[i];
				if (Math.Abs(d) < 1e-12f)
				{
					if (o < mn[i] || o > mx[i]) { distance = 0f; return false; }
					continue;
				}
				float t1 = (mn[i] - o) / d, t2 = (mx[i] - o) / d;
				if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
				tmin = Math.Max(tmin, t1);
				tmax = Math.Min(tmax, t2);
				if (tmin > tmax) { distance = 0f; return false; }
			}
			if (tmax < 0f) { distance = 0f; return false; }
			distance = tmin >= 0f ? tmin : 0f;
			return true;
		}

		public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
		public static bool operator !=(Bounds a, Bounds b) => !(a == b);
		public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
		public override bool Equals(object other) => other is Bounds b && Equals(b);
		public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", m_Center, m_Extents);
	}

	public struct Ray
	{
		Vector3 m_Origin;
		Vector3 m_Direction;

		public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

		public Vector3 origin { get => m_Origin; set => m_Origin = value; }
		public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
		public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Origin: {0}, Dir: {1}", m_Origin, m_Direction);
	}

	public struct Plane
	{
		Vector3 m_Normal;
		float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
		public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }
		public Plane(Vector3 a, Vector3 b, Vector3 c) { m_Normal = Vector3.Normalize(Vector3.Cross(b - a, c - a)); m_Distance = -Vector3.Dot(m_Normal, a); }

		public Vector3 normal { get => m_Normal; set => m_Normal = value; }
		public float distance { get => m_Distance; set => m_Distance = value; }
		public Plane flipped => new Plane(-m_Normal, -m_Distance);

		public void Flip() { m_Normal = -m_Normal; m_Distance = -m_Distance; }
		public void Translate(Vector3 translation) { m_Distance += Vector3.Dot(m_Normal, translation); }
		public static Plane Translate(Plane plane, Vector3 translation) => new Plane(plane.m_Normal, plane.m_Distance + Vector3.Dot(plane.m_Normal, translation));
		public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(m_Normal, point) + m_Distance;
		public bool GetSide(Vector3 point) => GetDistanceToPoint(point) > 0f;
		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, m_Normal);
			float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
			if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
			enter = ndot / vdot;
			return enter > 0f;
		}
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(normal:{0}, distance:{1:F1})", m_Normal, m_Distance);
	}

	public static class GeometryUtility
	{
		// Left, right, bottom, top, near, far, from the view-projection matrix (Gribb/Hartmann).
		public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
		public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
		{
			var planes = new Plane[6];
			CalculateFrustumPlanes(worldToProjectionMatrix, planes);
			return planes;
		}
		public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
		{
			var r3 = m.GetRow(3);
			Vector4[] eq = { r3 + m.GetRow(0), r3 - m.GetRow(0), r3 + m.GetRow(1), r3 - m.GetRow(1), r3 + m.GetRow(2), r3 - m.GetRow(2) };
			for (int i = 0; i < 6; i++)
			{
				var n = new Vector3(eq[i].x, eq[i].y, eq[i].z);
				float len = n.magnitude;
				planes[i] = new Plane(n / len, eq[i].w / len);
			}
		}
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; internal set; }
		public Transform transform => collider != null ? collider.transform : null;
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }
		/// <summary>
		/// The base bounds are a zero-size box at the transform position, and RaycastLocal below
		/// never hits, so MeshCollider, CharacterController and plain Collider are never hit by a
		/// ray and count as a point for CheckSphere; Unity uses their real shape.
		/// </summary>
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = default(RaycastHit);
			if (!RaycastLocal(ray, out var hit) || hit.distance > maxDistance) return false;
			hit.collider = this;
			hitInfo = hit;
			return true;
		}

		internal virtual bool RaycastLocal(Ray ray, out RaycastHit hit) { hit = default(RaycastHit); return false; }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		public override Bounds bounds
		{
			get
			{
				var m = transform.localToWorldMatrix;
				var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
				var e = size * 0.5f;
				for (int i = 0; i < 8; i++)
					b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
				return b;
			}
		}

		internal override bool RaycastLocal(Ray ray, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			var toLocal = transform.worldToLocalMatrix;
			var o = toLocal.MultiplyPoint3x4(ray.origin);
			var d = toLocal.MultiplyVector(ray.direction);
			var box = new Bounds(center, size);
			var localRay = new Ray(o, d);
			// A ray that starts inside the box hits at its own origin with distance 0, because
			// IntersectRay clamps tmin to 0; Unity's raycasts do not report a collider that
			// contains the ray origin.
			if (!box.IntersectRay(localRay, out float t)) return false;
			var toWorld = transform.localToWorldMatrix;
			var localPoint = localRay.GetPoint(t);
			hit.point = toWorld.MultiplyPoint3x4(localPoint);
			hit.distance = Vector3.Distance(ray.origin, hit.point);
			var rel = localPoint - center;
			// a box scaled to nothing (a singular transform) is hit nowhere
			if (float.IsNaN(rel.x) || float.IsNaN(rel.y) || float.IsNaN(rel.z)) return false;
			var e = size * 0.5f;
			int axis = 0; float best = -1f;
			for (int i = 0; i < 3; i++)
			{
				float f = e[i] > 0f ? Math.Abs(rel[i]) / e[i] : 0f;
				if (f > best) { best = f; axis = i; }
			}
			var n = Vector3.zero; n[axis] = Math.Sign(rel[axis]);
			hit.normal = toWorld.MultiplyVector(n).normalized;
			return true;
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }
		public float radius { get; set; } = 0.5f;

		float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
		public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

		internal override bool RaycastLocal(Ray ray, out RaycastHit hit)
		{
			hit = default(RaycastHit);
			var c = transform.TransformPoint(center);
			float r = WorldRadius;
			var oc = ray.origin - c;
			float b = Vector3.Dot(oc, ray.direction), cc = oc.sqrMagnitude - r * r;
			float disc = b * b - cc;
			if (disc < 0f) return false;
			float s = (float)Math.Sqrt(disc);
			float t = -b - s;
			// From inside the sphere, the far exit point is returned as the hit, whereas Unity
			// reports no hit for a collider that contains the origin.
			if (t < 0f) t = -b + s;
			if (t < 0f) return false;
			hit.distance = t;
			hit.point = ray.GetPoint(t);
			hit.normal = (hit.point - c).normalized;
			return true;
		}
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	[Flags]
	public enum CollisionFlags
	{
		None = 0,
		Sides = 1,
		Above = 2,
		Below = 4,
	}

	public class CharacterController : Collider
	{
		public float height { get; set; } = 2f;
		public float radius { get; set; } = 0.5f;
		public bool isGrounded { get; private set; }

		/// <summary>
		/// Only moves the transform: no collision is tested, isGrounded is always false and the
		/// result is always None, unlike Unity's CharacterController, which stops and slides
		/// against colliders.
		/// </summary>
		public CollisionFlags Move(Vector3 motion)
		{
			transform.position += motion;
			isGrounded = false;
			return CollisionFlags.None;
		}
	}

	/// <summary>
	/// Holds the values only and nothing is simulated, so velocity never moves the object as it
	/// would in Unity.
	/// </summary>
	public class Rigidbody : Component
	{
		public bool freezeRotation { get; set; }
		public Vector3 velocity { get; set; }
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = -5;

		static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
		{
			var hits = new List<RaycastHit>();
			foreach (var c in Object.FindObjectsOfType<Collider>())
			{
				// Trigger colliders are always skipped here, while Unity's Physics.Raycast hits
				// triggers by default through queriesHitTriggers.
				if (!c.enabled || c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
				if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
			}
			// Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc return them in
			// distance order; Unity gives no order for those results.
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}

		public static bool Raycast(Ray ray) => Raycast(ray, out _, float.PositiveInfinity, DefaultRaycastLayers);
		public static bool Raycast(Ray ray, float maxDistance) => Raycast(ray, out _, maxDistance, DefaultRaycastLayers);
		public static bool Raycast(Ray ray, float maxDistance, int layerMask) => Raycast(ray, out _, maxDistance, layerMask);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			var hits = Cast(ray, maxDistance, layerMask);
			hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
			return hits.Count > 0;
		}
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers);
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(new Ray(origin, direction), out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Raycast(new Ray(origin, direction), out _, maxDistance, DefaultRaycastLayers);
		public static bool Raycast(Vector3 origin, Vector3 direction) => Raycast(new Ray(origin, direction), out _, float.PositiveInfinity, DefaultRaycastLayers);

		public static RaycastHit[] RaycastAll(Ray ray) => Cast(ray, float.PositiveInfinity, DefaultRaycastLayers).ToArray();
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => Cast(ray, maxDistance, DefaultRaycastLayers).ToArray();
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Cast(ray, maxDistance, layerMask).ToArray();

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
		{
			var hits = Cast(ray, maxDistance, layerMask);
			int n = Math.Min(hits.Count, results.Length);
			for (int i = 0; i < n; i++) results[i] = hits[i];
			return n;
		}
		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance) => RaycastNonAlloc(ray, results, maxDistance, DefaultRaycastLayers);
		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results) => RaycastNonAlloc(ray, results, float.PositiveInfinity, DefaultRaycastLayers);

		public static bool CheckSphere(Vector3 position, float radius) => CheckSphere(position, radius, DefaultRaycastLayers);
		public static bool CheckSphere(Vector3 position, float radius, int layerMask)
		{
			foreach (var c in Object.FindObjectsOfType<Collider>())
			{
				if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
				// Tests the collider's axis-aligned bounds rather than its shape, so a point near
				// the corner of a sphere's bounding box counts as a hit, and triggers are included
				// here, unlike in Cast.
				if (c.bounds.SqrDistance(position) <= radius * radius) return true;
			}
			return false;
		}
	}

	public struct RaycastHit2D
	{
		public Vector2 point { get; set; }
		public Vector2 normal { get; set; }
		public float distance { get; set; }
		public float fraction { get; set; }
		public Collider2D collider { get; set; }
		public Transform transform => collider != null ? collider.transform : null;
	}

	public class Collider2D : Component
	{
	}

	public static class Physics2D
	{
		/// <summary>
		/// Always empty in this stub; Unity returns the 2D colliders the ray crosses.
		/// </summary>
		public static RaycastHit2D[] GetRayIntersectionAll(Ray ray) => new RaycastHit2D[0];
		public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance) => new RaycastHit2D[0];
		public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance, int layerMask) => new RaycastHit2D[0];
	}
}
