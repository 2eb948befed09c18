// Stand-in for the Unity engine (UnityEngine, UI module): Canvas, CanvasGroup, CanvasRenderer and
// RectTransformUtility (screen <-> rect maths through the camera, or screen pixels for overlay canvases).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay = 0,
		ScreenSpaceCamera = 1,
		WorldSpace = 2,
	}

	public interface ICanvasRaycastFilter
	{
		bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
	}

	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour
	{
		public delegate void WillRenderCanvases();
		public static event WillRenderCanvases willRenderCanvases;

		public RenderMode renderMode { get; set; }
		public Camera worldCamera { get; set; }
		public bool pixelPerfect { get; set; }
		public bool overridePixelPerfect { get; set; }
		public int sortingOrder { get; set; }
		public int sortingLayerID { get; set; }
		public float scaleFactor { get; set; } = 1f;
		public int renderOrder
		{
			get
			{
				int i = 0;
				foreach (var c in Object.FindObjectsOfType<Canvas>()) { if (c == this) return i; i++; }
				return i;
			}
		}
		public bool isRootCanvas
		{
			get
			{
				for (var t = transform.parent; t != null; t = t.parent)
					if (t.GetComponent<Canvas>() != null) return false;
				return true;
			}
		}
		public Canvas rootCanvas
		{
			get
			{
				Canvas root = this;
				for (var t = transform.parent; t != null; t = t.parent)
				{
					var c = t.GetComponent<Canvas>();
					if (c != null) root = c;
				}
				return root;
			}
		}
		public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

		static Material s_DefaultMaterial;
		public static Material GetDefaultCanvasMaterial() => s_DefaultMaterial ?? (s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
		public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();

		// A root screen-space canvas covers the screen: its rect is the screen in canvas units, centred on it.
		internal void DriveRootRect()
		{
			if (!isRootCanvas || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt)) return;
			float s = scaleFactor > 0f ? scaleFactor : 1f;
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.zero;
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
			if (renderMode == RenderMode.ScreenSpaceOverlay)
			{
				rt.localScale = new Vector3(s, s, s);
				rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
				rt.localRotation = Quaternion.identity;
			}
		}
	}

	public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
		public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
	}

	public sealed class CanvasRenderer : Component
	{
		Color m_Color = Color.white;
		float m_Alpha = 1f;
		Material m_Material;
		Texture m_Texture;

		public bool cull { get; set; }

		public void SetColor(Color color) => m_Color = color;
		public Color GetColor() => m_Color;
		public void SetAlpha(float alpha) => m_Alpha = alpha;
		public float GetAlpha() => m_Alpha;
		/// <summary>
		/// The index is ignored in this stub and only one material is kept, unlike Unity, which
		/// stores a material per index up to materialCount; GetMaterial here returns whichever
		/// material was set last.
		/// </summary>
		public void SetMaterial(Material material, int index) => m_Material = material;
		public void SetMaterial(Material material, Texture texture) { m_Material = material; m_Texture = texture; }
		public Material GetMaterial() => m_Material;
		public void SetTexture(Texture texture) => m_Texture = texture;
		/// <summary>
		/// In this stub the mesh is discarded and Clear has nothing to remove, unlike Unity, where
		/// SetMesh hands the renderer the geometry it draws and Clear drops it.
		/// </summary>
		public void SetMesh(Mesh mesh) { }
		public void Clear() { }
	}

	public sealed class RectTransformUtility
	{
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector2.zero;
			var ray = ScreenPointToRay(cam, screenPoint);
			var normal = rect.rotation * Vector3.back;
			float dot = Vector3.Dot(normal, ray.direction);
			if (Mathf.Approximately(dot, 0f)) return false;
			float dist = Vector3.Dot(normal, rect.position - ray.origin) / dot;
			if (dist < 0f) return false;
			worldPoint = ray.GetPoint(dist);
			return true;
		}

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
			localPoint = rect.InverseTransformPoint(world);
			return true;
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			if (rect == null) return false;
			return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
		}

		public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
		{
			if (cam != null) return cam.ScreenPointToRay(screenPos);
			var pos = (Vector3)screenPos;
			pos.z -= 100f;
			return new Ray(pos, Vector3.forward);
		}

		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

		public static Bounds CalculateRelativeRectTransformBounds(Transform trans) => CalculateRelativeRectTransformBounds(trans, trans);
		public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
		{
			var rects = child.GetComponentsInChildren<RectTransform>(false);
			if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
			var vMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			var vMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			var toLocal = root.worldToLocalMatrix;
			var corners = new Vector3[4];
			foreach (var r in rects)
			{
				r.GetWorldCorners(corners);
				foreach (var c in corners)
				{
					var p = toLocal.MultiplyPoint3x4(c);
					vMin = Vector3.Min(p, vMin);
					vMax = Vector3.Max(p, vMax);
				}
			}
			var b = new Bounds(vMin, Vector3.zero);
			b.Encapsulate(vMax);
			return b;
		}
	}
}
