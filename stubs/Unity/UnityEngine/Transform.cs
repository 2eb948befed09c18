// Stand-in for the Unity engine (UnityEngine): Transform and RectTransform, a real parent/child tree with
// local TRS, world matrices and the uGUI anchor/pivot layout maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Nothing world-space is cached: position, rotation and lossyScale are rebuilt on each read by
	/// walking up the parent chain and multiplying local TRS matrices. RectTransform overrides the
	/// local-position hooks, so its x and y come from the parent rect, anchors and pivot plus
	/// anchoredPosition. SetParent sends the before and after messages to the whole subtree around
	/// SetParentInternal. When worldPositionStays is set, SetParentInternal rewrites the local
	/// values so the world pose survives the move. Any edit to a RectTransform field sends
	/// OnRectTransformDimensionsChange to that object's active behaviours.
	/// </summary>
	public class Transform : Component, IEnumerable
	{
		internal Transform m_Parent;
		internal List<Transform> m_Children = new List<Transform>();
		internal Vector3 m_LocalPosition;
		Quaternion m_LocalRotation = Quaternion.identity;
		Vector3 m_LocalScale = Vector3.one;

		internal Transform() { }

		public bool hasChanged { get; set; }

		// ---- local ----
		public Vector3 localPosition
		{
			get => GetLocalPosition();
			set { SetLocalPosition(value); hasChanged = true; }
		}
		internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
		internal virtual void SetLocalPosition(Vector3 value) { m_LocalPosition = value; }

		public Quaternion localRotation
		{
			get => m_LocalRotation;
			set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; }
		}
		public Vector3 localScale
		{
			get => m_LocalScale;
			set { m_LocalScale = value; hasChanged = true; }
		}
		public Vector3 localEulerAngles
		{
			get => m_LocalRotation.eulerAngles;
			set => localRotation = Quaternion.Euler(value);
		}

		// ---- world ----
		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				var local = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
				return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
			}
		}
		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

		public Vector3 position
		{
			get => m_Parent == null ? localPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
			set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
		}
		public Quaternion rotation
		{
			get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
			set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
		}
		public Vector3 eulerAngles
		{
			get => rotation.eulerAngles;
			set => rotation = Quaternion.Euler(value);
		}
		public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

		public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
		public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
		public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

		public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
		public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
		public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
		public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
		public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
		public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
		public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
		public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

		public void Translate(Vector3 translation) => Translate(translation, Space.Self);
		public void Translate(Vector3 translation, Space relativeTo)
		{
			position += relativeTo == Space.World ? translation : TransformDirection(translation);
		}
		public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
		public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo ? relativeTo.TransformDirection(translation) : translation;

		public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
		public void Rotate(Vector3 eulers, Space relativeTo)
		{
			var q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
			else rotation = q * rotation;
		}
		public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
		public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
		public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
			else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}

		public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
		public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
		public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			var dir = worldPosition - position;
			if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
		}

		// ---- hierarchy ----
		public Transform parent
		{
			get => m_Parent;
			set => SetParent(value, true);
		}
		public Transform root
		{
			get
			{
				var t = this;
				while (t.m_Parent != null) t = t.m_Parent;
				return t;
			}
		}
		public int childCount => m_Children.Count;
		public Transform GetChild(int index) => m_Children[index];

		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == m_Parent) return;
			bool wasActive = m_GameObject.activeInHierarchy;
			var oldParent = m_Parent;
			SendToTree(this, "OnBeforeTransformParentChanged");
			SetParentInternal(parent, worldPositionStays);
			m_GameObject.ApplyActivationChange(wasActive);
			SendToTree(this, "OnTransformParentChanged");
			if (oldParent != null) SendTo(oldParent, "OnTransformChildrenChanged");
			if (m_Parent != null) SendTo(m_Parent, "OnTransformChildrenChanged");
		}

		internal void SetParentInternal(Transform newParent, bool worldPositionStays)
		{
			if (ReferenceEquals(newParent, m_Parent)) return;
			for (var t = newParent; t != null; t = t.m_Parent)
				if (ReferenceEquals(t, this)) throw new InvalidOperationException("Cannot make a transform a child of itself.");
			Vector3 pos = default(Vector3), scale = default(Vector3);
			Quaternion rot = default(Quaternion);
			if (worldPositionStays) { pos = position; rot = rotation; scale = lossyScale; }
			m_Parent?.m_Children.Remove(this);
			m_Parent = newParent;
			m_Parent?.m_Children.Add(this);
			if (worldPositionStays)
			{
				rotation = rot;
				position = pos;
				var ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
				localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
			}
		}

		internal static void SendTo(Transform t, string message)
		{
			foreach (var c in t.m_GameObject.m_Components.ToArray())
				if (c is MonoBehaviour mb && mb.isActiveAndEnabled) StandIn.Player.InvokeMessage(mb, message, null);
		}
		static void SendToTree(Transform t, string message)
		{
			SendTo(t, message);
			foreach (var child in t.m_Children.ToArray()) SendToTree(child, message);
		}

		public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : GameObject.s_All.FindAll(g => g.transform.m_Parent == null).IndexOf(m_GameObject);
		public void SetSiblingIndex(int index)
		{
			// A root object keeps its order here, unlike Unity, which reorders it among the
			// scene's root objects.
			if (m_Parent == null) return;
			var list = m_Parent.m_Children;
			list.Remove(this);
			list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
		}
		public void SetAsFirstSibling() => SetSiblingIndex(0);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		public Transform Find(string n)
		{
			var parts = n.Split('/');
			var t = this;
			foreach (var part in parts)
			{
				if (part.Length == 0) continue;
				Transform next = null;
				if (part == "..") next = t.m_Parent;
				else
					foreach (var c in t.m_Children)
						if (c.name == part) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}
		public Transform FindChild(string n) => Find(n);

		public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

		internal void CopyLocalTo(Transform target)
		{
			target.m_LocalPosition = m_LocalPosition;
			target.m_LocalRotation = m_LocalRotation;
			target.m_LocalScale = m_LocalScale;
			if (this is RectTransform src && target is RectTransform dst) src.CopyRectTo(dst);
		}

		// Replaces this Transform by another one on the same GameObject (AddComponent<RectTransform>).
		internal void MoveInto(Transform target)
		{
			CopyLocalTo(target);
			target.m_Parent = m_Parent;
			if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = target;
			foreach (var c in m_Children) { c.m_Parent = target; target.m_Children.Add(c); }
			m_Children.Clear();
			m_Parent = null;
			m_Destroyed = true;
		}
	}

	public sealed class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1,
		}

		public enum Edge
		{
			Left = 0,
			Right = 1,
			Top = 2,
			Bottom = 3,
		}

		Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchoredPosition;
		Vector2 m_SizeDelta = new Vector2(100f, 100f);
		Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

		internal RectTransform() { }

		public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }
		public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }
		public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Changed(); } }
		public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }
		public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }
		public Vector3 anchoredPosition3D
		{
			get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
			set { m_AnchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; Changed(); }
		}

		public Vector2 offsetMin
		{
			get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
			set
			{
				var offset = value - offsetMin;
				m_SizeDelta -= offset;
				m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
				Changed();
			}
		}
		public Vector2 offsetMax
		{
			get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
			set
			{
				var offset = value - offsetMax;
				m_SizeDelta += offset;
				m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
				Changed();
			}
		}

		// the parent's rect, in the parent's local space (relative to its pivot)
		Rect ParentRect
		{
			get
			{
				if (m_Parent is RectTransform p) return p.rect;
				return new Rect(0f, 0f, 0f, 0f);
			}
		}

		public Rect rect
		{
			get
			{
				var pr = ParentRect;
				var size = Vector2.Scale(m_AnchorMax - m_AnchorMin, pr.size) + m_SizeDelta;
				return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
			}
		}

		Vector2 AnchorReference
		{
			get
			{
				var pr = ParentRect;
				if (!(m_Parent is RectTransform)) return Vector2.zero;
				var anchorPivot = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
				return pr.min + Vector2.Scale(anchorPivot, pr.size);
			}
		}

		internal override Vector3 GetLocalPosition()
		{
			var p = AnchorReference + m_AnchoredPosition;
			return new Vector3(p.x, p.y, m_LocalPosition.z);
		}
		internal override void SetLocalPosition(Vector3 value)
		{
			m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
			m_LocalPosition.z = value.z;
			Changed();
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			var sd = m_SizeDelta;
			sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
			sizeDelta = sd;
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
			bool end = edge == Edge.Top || edge == Edge.Right;
			float anchor = end ? 1f : 0f;
			var amin = m_AnchorMin; amin[axis] = anchor; m_AnchorMin = amin;
			var amax = m_AnchorMax; amax[axis] = anchor; m_AnchorMax = amax;
			var sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd;
			var ap = m_AnchoredPosition;
			ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
			m_AnchoredPosition = ap;
			Changed();
		}

		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
			var r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
			GetLocalCorners(fourCornersArray);
			var m = localToWorldMatrix;
			for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
		}

		void Changed()
		{
			hasChanged = true;
			if (m_GameObject == null) return;
			SendTo(this, "OnRectTransformDimensionsChange");
		}

		internal void CopyRectTo(RectTransform dst)
		{
			dst.m_AnchorMin = m_AnchorMin;
			dst.m_AnchorMax = m_AnchorMax;
			dst.m_AnchoredPosition = m_AnchoredPosition;
			dst.m_SizeDelta = m_SizeDelta;
			dst.m_Pivot = m_Pivot;
		}
	}
}
