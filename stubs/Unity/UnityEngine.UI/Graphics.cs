// Stand-in for the Unity engine (UnityEngine.UI): Graphic, MaskableGraphic, Text (with the modified uGUI's
// RTL hooks and TextProcessing), Image, RawImage, VertexHelper, BaseMeshEffect, GraphicRegistry,
// GraphicRaycaster and CanvasScaler. Meshes are built into a VertexHelper; nothing reaches a GPU.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

	public interface ICanvasElement
	{
		void Rebuild(CanvasUpdate executing);
		Transform transform { get; }
		void LayoutComplete();
		void GraphicUpdateComplete();
		bool IsDestroyed();
	}

	public interface IMeshModifier
	{
		void ModifyMesh(VertexHelper verts);
	}

	public class VertexHelper : IDisposable
	{
		readonly List<UIVertex> m_Verts = new List<UIVertex>();
		readonly List<int> m_Indices = new List<int>();

		public VertexHelper() { }
		public int currentVertCount => m_Verts.Count;

		public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
		public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
		public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
		public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) });
		public void AddVert(UIVertex v) => m_Verts.Add(v);
		public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
		/// <summary>
		/// Only positions and indices reach the mesh here; Unity's FillMesh also writes colors,
		/// UVs, normals and tangents.
		/// </summary>
		public void FillMesh(Mesh mesh)
		{
			var pos = new Vector3[m_Verts.Count];
			for (int i = 0; i < pos.Length; i++) pos[i] = m_Verts[i].position;
			mesh.Clear();
			mesh.vertices = pos;
			mesh.SetIndices(m_Indices.ToArray(), MeshTopology.Triangles, 0);
		}
		public void Dispose() => Clear();
	}

	public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
	{
		Graphic m_Graphic;
		protected Graphic graphic => m_Graphic ?? (m_Graphic = GetComponent<Graphic>());
		public abstract void ModifyMesh(VertexHelper vh);
		/// <summary>
		/// Empty in this stub; Unity's BaseMeshEffect wraps the mesh in a VertexHelper, calls
		/// ModifyMesh(VertexHelper) and writes the result back into the mesh.
		/// </summary>
		public virtual void ModifyMesh(Mesh mesh) { }
		protected override void OnEnable() { base.OnEnable(); graphic?.SetVerticesDirty(); }
		protected override void OnDisable() { graphic?.SetVerticesDirty(); base.OnDisable(); }
	}

	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour, ICanvasElement
	{
		static Material s_DefaultUI;
		public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = Canvas.GetDefaultCanvasMaterial());

		[SerializeField] protected Material m_Material;
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] bool m_RaycastTarget = true;
		RectTransform m_RectTransform;
		CanvasRenderer m_CanvasRenderer;
		Canvas m_Canvas;
		bool m_VertsDirty, m_LayoutDirty, m_MaterialDirty;
		protected static Mesh s_Mesh;
		protected static readonly VertexHelper s_VertexHelper = new VertexHelper();

		public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
		public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
		public RectTransform rectTransform => m_RectTransform ?? (m_RectTransform = GetComponent<RectTransform>());
		public CanvasRenderer canvasRenderer => m_CanvasRenderer ?? (m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>());
		public Canvas canvas
		{
			get
			{
				if (m_Canvas == null)
					for (var t = transform; t != null; t = t.parent)
					{
						var c = t.GetComponent<Canvas>();
						if (c != null && c.isActiveAndEnabled) { m_Canvas = c; break; }
					}
				return m_Canvas;
			}
		}
		// depth-first order of this graphic under its canvas (the engine's draw order), -1 outside a canvas
		public int depth
		{
			get
			{
				var c = canvas;
				if (c == null) return -1;
				int i = 0;
				foreach (var g in c.GetComponentsInChildren<Graphic>()) { if (g == this) return i; i++; }
				return -1;
			}
		}
		public virtual Material defaultMaterial => defaultGraphicMaterial;
		public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set { m_Material = value; SetMaterialDirty(); } }
		public virtual Material materialForRendering => material;
		public virtual Texture mainTexture => null;

		public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
		public virtual void SetLayoutDirty() { m_LayoutDirty = true; if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
		public virtual void SetVerticesDirty() { m_VertsDirty = true; if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }
		public virtual void SetMaterialDirty() { m_MaterialDirty = true; if (IsActive()) CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(this); }

		protected override void OnEnable()
		{
			base.OnEnable();
			m_Canvas = null;
			GraphicRegistry.RegisterGraphicForCanvas(canvas, this);
			SetAllDirty();
		}
		protected override void OnDisable()
		{
			GraphicRegistry.UnregisterGraphicForCanvas(canvas, this);
			CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this);
			LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			base.OnDisable();
		}
		protected override void OnBeforeTransformParentChanged() { GraphicRegistry.UnregisterGraphicForCanvas(canvas, this); }
		protected override void OnTransformParentChanged()
		{
			m_Canvas = null;
			if (IsActive()) GraphicRegistry.RegisterGraphicForCanvas(canvas, this);
			SetAllDirty();
		}
		protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }

		public virtual void Rebuild(CanvasUpdate update)
		{
			if (update != CanvasUpdate.PreRender) return;
			if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
			if (m_MaterialDirty) { canvasRenderer.SetMaterial(materialForRendering, 0); m_MaterialDirty = false; }
		}
		public virtual void LayoutComplete() { }
		public virtual void GraphicUpdateComplete() { }

		protected virtual void UpdateGeometry()
		{
			s_VertexHelper.Clear();
			if (rectTransform != null && rectTransform.rect.width >= 0f && rectTransform.rect.height >= 0f) OnPopulateMesh(s_VertexHelper);
			foreach (var m in GetComponents<IMeshModifier>())
				if (LayoutRebuilder.IsEnabled(m)) m.ModifyMesh(s_VertexHelper);
			if (s_Mesh == null) s_Mesh = new Mesh();
			s_VertexHelper.FillMesh(s_Mesh);
			canvasRenderer.SetMesh(s_Mesh);
		}

		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			var r = GetPixelAdjustedRect();
			Color32 c = color;
			vh.Clear();
			vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
			vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
			vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
			vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}

		/// <summary>
		/// Returns the raw rect in this stub; Unity snaps it to pixels when the canvas is pixel
		/// perfect and not in world space.
		/// </summary>
		public Rect GetPixelAdjustedRect() => rectTransform.rect;

		// inside the rect and not filtered by an ICanvasRaycastFilter (CanvasGroup etc.) up the hierarchy
		public virtual bool Raycast(Vector2 sp, Camera eventCamera)
		{
			if (!isActiveAndEnabled) return false;
			for (var t = transform; t != null; t = t.parent)
			{
				foreach (var c in t.GetComponents<Component>())
				{
					if (c is ICanvasRaycastFilter filter && LayoutRebuilder.IsEnabled(c))
						if (!filter.IsRaycastLocationValid(sp, eventCamera)) return false;
					if (c is CanvasGroup g && g.ignoreParentGroups) return true;
				}
			}
			return true;
		}

		/// <summary>
		/// Sets the color at once in this stub, ignoring duration, ignoreTimeScale and useAlpha;
		/// Unity tweens toward the target over the duration.
		/// </summary>
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);
	}

	/// <summary>
	/// Adds nothing in this stub; Unity's MaskableGraphic implements stencil masking and RectMask2D
	/// clipping.
	/// </summary>
	public abstract class MaskableGraphic : Graphic
	{
	}

	[Serializable]
	public class FontData
	{
		public Font font;
		public int fontSize = 14;
		public FontStyle fontStyle;
		public bool bestFit;
		public int minSize = 10;
		public int maxSize = 40;
		public TextAnchor alignment;
		public bool alignByGeometry;
		public bool richText = true;
		public HorizontalWrapMode horizontalOverflow;
		public VerticalWrapMode verticalOverflow;
		public float lineSpacing = 1f;
		public static FontData defaultFontData => new FontData();
	}

	public class Text : MaskableGraphic, ILayoutElement
	{
		// Font parameters handed to RTLWrapConvertCallback (modified uGUI).
		public struct FontInfo
		{
			public Font font;
			public int fontSize;
			public FontStyle fontStyle;
		}

		// Hooks of the modified uGUI: right-to-left conversion of the displayed string, plain and width-wrapped.
		public static Func<string, string> RTLConvertCallback;
		public static Func<string, float, FontInfo, string> RTLWrapConvertCallback;

		[SerializeField] FontData m_FontData = FontData.defaultFontData;
		[TextArea(3, 10), SerializeField] protected string m_Text = string.Empty;
		TextGenerator m_TextCache, m_TextCacheForLayout;

		public TextGenerator cachedTextGenerator => m_TextCache ?? (m_TextCache = new TextGenerator(m_Text.Length));
		public TextGenerator cachedTextGeneratorForLayout => m_TextCacheForLayout ?? (m_TextCacheForLayout = new TextGenerator());

		public virtual string text
		{
			get => m_Text;
			set
			{
				value = value ?? string.Empty;
				if (m_Text == value) return;
				m_Text = value;
				SetVerticesDirty();
				SetLayoutDirty();
			}
		}
		public Font font { get => m_FontData.font; set { m_FontData.font = value; SetAllDirty(); } }
		public int fontSize { get => m_FontData.fontSize; set { m_FontData.fontSize = value; SetAllDirty(); } }
		public FontStyle fontStyle { get => m_FontData.fontStyle; set { m_FontData.fontStyle = value; SetAllDirty(); } }
		public TextAnchor alignment { get => m_FontData.alignment; set { m_FontData.alignment = value; SetVerticesDirty(); } }
		public bool alignByGeometry { get => m_FontData.alignByGeometry; set => m_FontData.alignByGeometry = value; }
		public bool supportRichText { get => m_FontData.richText; set { m_FontData.richText = value; SetAllDirty(); } }
		public bool resizeTextForBestFit { get => m_FontData.bestFit; set { m_FontData.bestFit = value; SetAllDirty(); } }
		public int resizeTextMinSize { get => m_FontData.minSize; set => m_FontData.minSize = value; }
		public int resizeTextMaxSize { get => m_FontData.maxSize; set => m_FontData.maxSize = value; }
		public HorizontalWrapMode horizontalOverflow { get => m_FontData.horizontalOverflow; set { m_FontData.horizontalOverflow = value; SetAllDirty(); } }
		public VerticalWrapMode verticalOverflow { get => m_FontData.verticalOverflow; set { m_FontData.verticalOverflow = value; SetAllDirty(); } }
		public float lineSpacing { get => m_FontData.lineSpacing; set { m_FontData.lineSpacing = value; SetAllDirty(); } }
		public override Texture mainTexture => font != null && font.material != null ? font.material.mainTexture : null;
		/// <summary>
		/// Unity returns the canvas scale factor only for a dynamic font or no font; for a
		/// non-dynamic font it returns font.fontSize / fontSize, which this stub never does.
		/// </summary>
		public float pixelsPerUnit
		{
			get
			{
				var c = canvas;
				return c == null || c.scaleFactor <= 0f ? 1f : c.scaleFactor;
			}
		}

		public TextGenerationSettings GetGenerationSettings(Vector2 extents)
		{
			var s = new TextGenerationSettings
			{
				generationExtents = extents,
				font = font,
				fontSize = fontSize,
				fontStyle = fontStyle,
				richText = supportRichText,
				color = color,
				textAnchor = alignment,
				alignByGeometry = alignByGeometry,
				scaleFactor = pixelsPerUnit,
				resizeTextForBestFit = resizeTextForBestFit,
				resizeTextMinSize = resizeTextMinSize,
				resizeTextMaxSize = resizeTextMaxSize,
				lineSpacing = lineSpacing,
				horizontalOverflow = horizontalOverflow,
				verticalOverflow = verticalOverflow,
				updateBounds = false,
				generateOutOfBounds = true,
				pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f),
			};
			return s;
		}

		// Modified uGUI: the displayed string passes through TextProcessing (and the RTL hook) before layout.
		protected virtual string TextProcessing(string value, TextGenerationSettings settings)
		{
			if (RTLWrapConvertCallback != null && horizontalOverflow == HorizontalWrapMode.Wrap)
				return RTLWrapConvertCallback(value, settings.generationExtents.x, new FontInfo { font = font, fontSize = fontSize, fontStyle = fontStyle });
			if (RTLConvertCallback != null) return RTLConvertCallback(value);
			return value;
		}

		/// <summary>
		/// Unlike Unity, this stub runs the generator but never copies its glyph quads into toFill,
		/// so a Text always yields an empty mesh.
		/// </summary>
		protected override void OnPopulateMesh(VertexHelper toFill)
		{
			toFill.Clear();
			var extents = rectTransform.rect.size;
			var settings = GetGenerationSettings(extents);
			var shown = TextProcessing(text, settings);
			cachedTextGenerator.PopulateWithErrors(shown, settings, gameObject);
		}

		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth => 0f;
		public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
		public virtual float flexibleWidth => -1f;
		public virtual float minHeight => 0f;
		public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(GetPixelAdjustedRect().size.x, 0f))) / pixelsPerUnit;
		public virtual float flexibleHeight => -1f;
		public virtual int layoutPriority => 0;
	}

	public class Image : MaskableGraphic, ILayoutElement
	{
		public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

		[SerializeField] Sprite m_Sprite;
		Sprite m_OverrideSprite;

		public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
		public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
		/// <summary>
		/// A plain auto-property, and Image keeps the base quad over its whole rect; in Unity,
		/// sprite, type and fill shape the mesh and setting type dirties it.
		/// </summary>
		public Type type { get; set; }
		public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;

		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth => 0f;
		/// <summary>
		/// Unity divides the sprite size by the image's pixelsPerUnit; this stub returns raw sprite
		/// pixels.
		/// </summary>
		public virtual float preferredWidth => overrideSprite == null ? 0f : overrideSprite.rect.size.x;
		public virtual float flexibleWidth => -1f;
		public virtual float minHeight => 0f;
		public virtual float preferredHeight => overrideSprite == null ? 0f : overrideSprite.rect.size.y;
		public virtual float flexibleHeight => -1f;
		public virtual int layoutPriority => 0;
	}

	/// <summary>
	/// Draws the base Graphic quad with fixed 0..1 UVs here, so uvRect has no effect, unlike
	/// Unity's RawImage.
	/// </summary>
	public class RawImage : MaskableGraphic
	{
		[SerializeField] Texture m_Texture;
		[SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

		public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); } }
		public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
		public override Texture mainTexture => m_Texture;
	}

	public static class GraphicRegistry
	{
		static readonly Dictionary<Canvas, List<Graphic>> s_Graphics = new Dictionary<Canvas, List<Graphic>>();
		static readonly List<Graphic> s_Empty = new List<Graphic>();

		public static void RegisterGraphicForCanvas(Canvas c, Graphic graphic)
		{
			if (c == null) return;
			if (!s_Graphics.TryGetValue(c, out var list)) s_Graphics[c] = list = new List<Graphic>();
			if (!list.Contains(graphic)) list.Add(graphic);
		}
		public static void UnregisterGraphicForCanvas(Canvas c, Graphic graphic)
		{
			if (c != null && s_Graphics.TryGetValue(c, out var list)) list.Remove(graphic);
		}
		public static IList<Graphic> GetGraphicsForCanvas(Canvas canvas) => canvas != null && s_Graphics.TryGetValue(canvas, out var list) ? list : s_Empty;
	}

	[RequireComponent(typeof(Canvas))]
	public class GraphicRaycaster : BaseRaycaster
	{
		public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

		Canvas m_Canvas;
		public bool ignoreReversedGraphics { get; set; } = true;
		public BlockingObjects blockingObjects { get; set; }
		Canvas canvas => m_Canvas ?? (m_Canvas = GetComponent<Canvas>());

		public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
		public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : base.renderOrderPriority;
		/// <summary>
		/// For a ScreenSpaceCamera canvas with no camera set, this stub falls back to Camera.main,
		/// where Unity returns null.
		/// </summary>
		public override Camera eventCamera => canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera ?? Camera.main;

		// Graphics of this canvas under the pointer, deepest first.
		public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
		{
			if (canvas == null) return;
			var cam = eventCamera;
			var hits = new List<Graphic>();
			foreach (var g in GraphicRegistry.GetGraphicsForCanvas(canvas))
			{
				if (g == null || !g.raycastTarget || !g.isActiveAndEnabled || g.depth == -1) continue;
				if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
				if (g.Raycast(eventData.position, cam)) hits.Add(g);
			}
			hits.Sort((a, b) => b.depth.CompareTo(a.depth));
			foreach (var g in hits)
			{
				float distance = 0f;
				if (cam != null)
				{
					var fwd = cam.transform.rotation * Vector3.forward;
					distance = Vector3.Dot(fwd, g.transform.position - cam.transform.position) / Vector3.Dot(fwd, g.transform.rotation * Vector3.forward);
					if (distance < 0f) continue;
				}
				resultAppendList.Add(new RaycastResult
				{
					gameObject = g.gameObject,
					module = this,
					distance = distance,
					screenPosition = eventData.position,
					index = resultAppendList.Count,
					depth = g.depth,
					sortingLayer = canvas.sortingLayerID,
					sortingOrder = canvas.sortingOrder,
					worldPosition = g.transform.position,
					worldNormal = -(g.transform.rotation * Vector3.forward),
				});
			}
		}
	}

	[RequireComponent(typeof(Canvas))]
	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

		float m_ScaleFactor = 1f;
		public ScaleMode uiScaleMode { get; set; }
		public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = Mathf.Max(0.01f, value); Apply(); } }
		public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
		public float matchWidthOrHeight { get; set; }

		protected override void OnEnable() { base.OnEnable(); Apply(); }
		protected virtual void Update() => Apply();

		void Apply()
		{
			var c = GetComponent<Canvas>();
			if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) return;
			float f = m_ScaleFactor;
			if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
			{
				float lw = Mathf.Log(Screen.width / referenceResolution.x, 2f), lh = Mathf.Log(Screen.height / referenceResolution.y, 2f);
				f = Mathf.Pow(2f, Mathf.Lerp(lw, lh, matchWidthOrHeight));
			}
			else if (uiScaleMode == ScaleMode.ConstantPhysicalSize) f = Screen.dpi / 96f;
			c.scaleFactor = f;
		}
	}
}
