// Stand-in for the Unity engine (UnityEngine.UI): the auto-layout system (ILayoutElement, LayoutElement,
// LayoutGroup, Horizontal/VerticalLayoutGroup, LayoutUtility, LayoutRebuilder) and CanvasUpdateRegistry,
// computing sizes and positions as uGUI does; rebuilds run when canvases update (each frame, or on
// Canvas.ForceUpdateCanvases / LayoutRebuilder.ForceRebuildLayoutImmediate).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public interface ILayoutElement
	{
		void CalculateLayoutInputHorizontal();
		void CalculateLayoutInputVertical();
		float minWidth { get; }
		float preferredWidth { get; }
		float flexibleWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
		float flexibleHeight { get; }
		int layoutPriority { get; }
	}

	public interface ILayoutController
	{
		void SetLayoutHorizontal();
		void SetLayoutVertical();
	}

	public interface ILayoutGroup : ILayoutController { }
	public interface ILayoutSelfController : ILayoutController { }
	public interface ILayoutIgnorer { bool ignoreLayout { get; } }

	[RequireComponent(typeof(RectTransform))]
	public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
	{
		[SerializeField] bool m_IgnoreLayout;
		[SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
		[SerializeField] int m_LayoutPriority = 1;

		public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
		public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
		public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
		public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
		public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
		public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
		public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
		public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }

		protected override void OnEnable() { base.OnEnable(); SetDirty(); }
		protected override void OnDisable() { SetDirty(); base.OnDisable(); }
		protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
	}

	[DisallowMultipleComponent]
	[ExecuteAlways]
	[RequireComponent(typeof(RectTransform))]
	public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
	{
		[SerializeField] protected RectOffset m_Padding = new RectOffset();
		[SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
		RectTransform m_Rect;
		Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;
		readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

		public RectOffset padding { get => m_Padding; set => SetProperty(ref m_Padding, value); }
		public TextAnchor childAlignment { get => m_ChildAlignment; set => SetProperty(ref m_ChildAlignment, value); }
		protected RectTransform rectTransform => m_Rect ?? (m_Rect = GetComponent<RectTransform>());
		protected List<RectTransform> rectChildren => m_RectChildren;

		public virtual void CalculateLayoutInputHorizontal()
		{
			m_RectChildren.Clear();
			for (int i = 0; i < rectTransform.childCount; i++)
			{
				var rect = rectTransform.GetChild(i) as RectTransform;
				if (rect == null || !rect.gameObject.activeInHierarchy) continue;
				bool ignore = false;
				foreach (var ig in rect.GetComponents<ILayoutIgnorer>())
					if (LayoutRebuilder.IsEnabled(ig)) ignore |= ig.ignoreLayout;
				if (!ignore) m_RectChildren.Add(rect);
			}
		}
		public abstract void CalculateLayoutInputVertical();
		public virtual float minWidth => GetTotalMinSize(0);
		public virtual float preferredWidth => GetTotalPreferredSize(0);
		public virtual float flexibleWidth => GetTotalFlexibleSize(0);
		public virtual float minHeight => GetTotalMinSize(1);
		public virtual float preferredHeight => GetTotalPreferredSize(1);
		public virtual float flexibleHeight => GetTotalFlexibleSize(1);
		public virtual int layoutPriority => 0;
		public abstract void SetLayoutHorizontal();
		public abstract void SetLayoutVertical();

		protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
		protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
		protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

		protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
		{
			float requiredSpace = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
			float availableSpace = rectTransform.rect.size[axis];
			float surplusSpace = availableSpace - requiredSpace;
			float alignmentOnAxis = GetAlignmentOnAxis(axis);
			return (axis == 0 ? padding.left : padding.top) + surplusSpace * alignmentOnAxis;
		}
		protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;

		protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
		{
			m_TotalMinSize[axis] = totalMin;
			m_TotalPreferredSize[axis] = totalPreferred;
			m_TotalFlexibleSize[axis] = totalFlexible;
		}

		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) => SetChildAlongAxisWithScale(rect, axis, pos, 1f);
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);
		protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor)
		{
			if (rect == null) return;
			var amin = rect.anchorMin; amin[axis] = axis == 0 ? 0f : 1f; rect.anchorMin = amin;
			var amax = rect.anchorMax; amax[axis] = axis == 0 ? 0f : 1f; rect.anchorMax = amax;
			var ap = rect.anchoredPosition;
			ap[axis] = axis == 0 ? pos + rect.sizeDelta[axis] * rect.pivot[axis] * scaleFactor : -pos - rect.sizeDelta[axis] * (1f - rect.pivot[axis]) * scaleFactor;
			rect.anchoredPosition = ap;
		}
		protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
		{
			if (rect == null) return;
			var amin = rect.anchorMin; amin[axis] = axis == 0 ? 0f : 1f; rect.anchorMin = amin;
			var amax = rect.anchorMax; amax[axis] = axis == 0 ? 0f : 1f; rect.anchorMax = amax;
			var sd = rect.sizeDelta; sd[axis] = size; rect.sizeDelta = sd;
			var ap = rect.anchoredPosition;
			ap[axis] = axis == 0 ? pos + size * rect.pivot[axis] * scaleFactor : -pos - size * (1f - rect.pivot[axis]) * scaleFactor;
			rect.anchoredPosition = ap;
		}

		protected void SetProperty<T>(ref T currentValue, T newValue)
		{
			if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue))) return;
			currentValue = newValue;
			SetDirty();
		}

		protected override void OnEnable() { base.OnEnable(); SetDirty(); }
		protected override void OnDisable() { LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
		/// <summary>
		/// Does nothing extra here; Unity's LayoutGroup marks itself dirty on a size change when it
		/// is the root layout group, so resizing a root group does not relayout in this stub.
		/// </summary>
		protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); }
		protected virtual void OnTransformChildrenChanged() => SetDirty();
		protected void SetDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		[SerializeField] protected float m_Spacing;
		[SerializeField] protected bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true, m_ChildControlWidth = true, m_ChildControlHeight = true;
		[SerializeField] protected bool m_ChildScaleWidth, m_ChildScaleHeight, m_ReverseArrangement;

		public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
		public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => SetProperty(ref m_ChildForceExpandWidth, value); }
		public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
		public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
		public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }

		protected void CalcAlongAxis(int axis, bool isVertical)
		{
			float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
			bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
			bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
			float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
			bool alongOtherAxis = isVertical ^ (axis == 1);
			int count = rectChildren.Count;
			for (int i = 0; i < count; i++)
			{
				var child = rectChildren[m_ReverseArrangement ? count - 1 - i : i];
				GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
				if (useScale)
				{
					float s = child.localScale[axis];
					min *= s; preferred *= s; flexible *= s;
				}
				if (alongOtherAxis)
				{
					totalMin = Mathf.Max(min + combinedPadding, totalMin);
					totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
					totalFlexible = Mathf.Max(flexible, totalFlexible);
				}
				else
				{
					totalMin += min + spacing;
					totalPreferred += preferred + spacing;
					totalFlexible += flexible;
				}
			}
			if (!alongOtherAxis && count > 0)
			{
				totalMin -= spacing;
				totalPreferred -= spacing;
			}
			totalPreferred = Mathf.Max(totalMin, totalPreferred);
			SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
		}

		protected void SetChildrenAlongAxis(int axis, bool isVertical)
		{
			float size = rectTransform.rect.size[axis];
			bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
			bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
			float alignmentOnAxis = GetAlignmentOnAxis(axis);
			bool alongOtherAxis = isVertical ^ (axis == 1);
			int count = rectChildren.Count;
			if (alongOtherAxis)
			{
				float innerSize = size - (axis == 0 ? padding.horizontal : padding.vertical);
				for (int i = 0; i < count; i++)
				{
					var child = rectChildren[m_ReverseArrangement ? count - 1 - i : i];
					GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
					float scaleFactor = useScale ? child.localScale[axis] : 1f;
					float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
					float startOffset = GetStartOffset(axis, requiredSpace * scaleFactor);
					if (controlSize) SetChildAlongAxisWithScale(child, axis, startOffset, requiredSpace, scaleFactor);
					else
					{
						float offsetInCell = (requiredSpace - child.sizeDelta[axis]) * alignmentOnAxis;
						SetChildAlongAxisWithScale(child, axis, startOffset + offsetInCell, scaleFactor);
					}
				}
			}
			else
			{
				float pos = axis == 0 ? padding.left : padding.top;
				float itemFlexibleMultiplier = 0f;
				float surplusSpace = size - GetTotalPreferredSize(axis);
				if (surplusSpace > 0f)
				{
					if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
					else if (GetTotalFlexibleSize(axis) > 0f) itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
				}
				float minMaxLerp = 0f;
				if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
					minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
				for (int i = 0; i < count; i++)
				{
					var child = rectChildren[m_ReverseArrangement ? count - 1 - i : i];
					GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
					float scaleFactor = useScale ? child.localScale[axis] : 1f;
					float childSize = Mathf.Lerp(min, preferred, minMaxLerp);
					childSize += flexible * itemFlexibleMultiplier;
					if (controlSize) SetChildAlongAxisWithScale(child, axis, pos, childSize, scaleFactor);
					else
					{
						float offsetInCell = (childSize - child.sizeDelta[axis]) * alignmentOnAxis;
						SetChildAlongAxisWithScale(child, axis, pos + offsetInCell, scaleFactor);
					}
					pos += childSize * scaleFactor + spacing;
				}
			}
		}

		void GetChildSizes(RectTransform child, int axis, bool controlSize, bool childForceExpand, out float min, out float preferred, out float flexible)
		{
			if (!controlSize)
			{
				min = child.sizeDelta[axis];
				preferred = min;
				flexible = 0f;
			}
			else
			{
				min = LayoutUtility.GetMinSize(child, axis);
				preferred = LayoutUtility.GetPreferredSize(child, axis);
				flexible = LayoutUtility.GetFlexibleSize(child, axis);
			}
			if (childForceExpand) flexible = Mathf.Max(flexible, 1f);
		}
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
		public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
		public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
		public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
	{
		public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
		public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
		public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
		public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
	}

	public static class LayoutUtility
	{
		public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
		public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
		public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
		public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
		public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
		public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
		public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
		public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
		public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

		// the value of the highest-priority enabled ILayoutElement that sets it (>= 0); the largest wins on a tie
		public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
		{
			if (rect == null) return 0f;
			float min = defaultValue;
			int maxPriority = int.MinValue;
			foreach (var c in rect.GetComponents<Component>())
			{
				if (!(c is ILayoutElement layoutComp)) continue;
				if (!LayoutRebuilder.IsEnabled(c)) continue;
				int priority = layoutComp.layoutPriority;
				if (priority < maxPriority) continue;
				float prop = property(layoutComp);
				if (prop < 0f) continue;
				if (priority > maxPriority) { min = prop; maxPriority = priority; }
				else if (prop > min) min = prop;
			}
			return min;
		}
	}

	public class LayoutRebuilder : ICanvasElement
	{
		static readonly HashSet<RectTransform> s_Dirty = new HashSet<RectTransform>();
		RectTransform m_ToRebuild;

		public Transform transform => m_ToRebuild;
		public bool IsDestroyed() => m_ToRebuild == null;
		public void LayoutComplete() { }
		public void GraphicUpdateComplete() { }
		public void Rebuild(CanvasUpdate executing)
		{
			if (executing == CanvasUpdate.Layout && m_ToRebuild != null) ForceRebuildLayoutImmediate(m_ToRebuild);
		}

		// marks the outermost layout root above rect (the topmost ILayoutGroup parent chain)
		public static void MarkLayoutForRebuild(RectTransform rect)
		{
			if (rect == null || rect.gameObject == null) return;
			var layoutRoot = rect;
			var parent = rect.parent as RectTransform;
			// Any ILayoutGroup counts here, even a disabled one, and the own-controller test below
			// likewise ignores enabled state; Unity climbs only through parents whose layout group
			// is an enabled Behaviour and requires an enabled controller.
			while (parent != null && parent.GetComponent<ILayoutGroup>() != null)
			{
				layoutRoot = parent;
				parent = parent.parent as RectTransform;
			}
			if (layoutRoot == rect && rect.GetComponent<ILayoutController>() == null) return;
			if (s_Dirty.Add(layoutRoot)) CanvasUpdateRegistry.TryRegisterCanvasElementForLayoutRebuild(new LayoutRebuilder { m_ToRebuild = layoutRoot });
		}

		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
		{
			if (layoutRoot == null) return;
			s_Dirty.Remove(layoutRoot);
			PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputHorizontal());
			PerformLayoutControl(layoutRoot, c => c.SetLayoutHorizontal());
			PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputVertical());
			PerformLayoutControl(layoutRoot, c => c.SetLayoutVertical());
		}

		// a component counts unless it is a Behaviour that is not active and enabled
		internal static bool IsEnabled(object c) => !(c is Behaviour b) || b.isActiveAndEnabled;
		static IEnumerable<T> Enabled<T>(RectTransform rect)
		{
			foreach (var c in rect.GetComponents<Component>())
				if (c is T t && IsEnabled(c)) yield return t;
		}

		static void PerformLayoutControl(RectTransform rect, Action<ILayoutController> action)
		{
			if (rect == null || !rect.gameObject.activeInHierarchy) return;
			var controllers = new List<ILayoutController>(Enabled<ILayoutController>(rect));
			if (controllers.Count > 0)
			{
				foreach (var c in controllers) if (c is ILayoutSelfController) action(c);
				foreach (var c in controllers) if (!(c is ILayoutSelfController)) action(c);
				for (int i = 0; i < rect.childCount; i++) PerformLayoutControl(rect.GetChild(i) as RectTransform, action);
			}
		}

		static void PerformLayoutCalculation(RectTransform rect, Action<ILayoutElement> action)
		{
			if (rect == null || !rect.gameObject.activeInHierarchy) return;
			var elements = new List<ILayoutElement>(Enabled<ILayoutElement>(rect));
			bool isGroup = false;
			foreach (var e in elements) if (e is ILayoutGroup) isGroup = true;
			if (isGroup)
				for (int i = 0; i < rect.childCount; i++) PerformLayoutCalculation(rect.GetChild(i) as RectTransform, action);
			foreach (var e in elements) action(e);
		}
	}

	public class CanvasUpdateRegistry
	{
		static readonly List<ICanvasElement> s_Layout = new List<ICanvasElement>();
		static readonly List<ICanvasElement> s_Graphic = new List<ICanvasElement>();
		static bool s_Subscribed, s_Running;

		static void Subscribe()
		{
			if (s_Subscribed) return;
			s_Subscribed = true;
			Canvas.willRenderCanvases += PerformUpdate;
		}

		public static bool TryRegisterCanvasElementForLayoutRebuild(ICanvasElement element)
		{
			Subscribe();
			// Rejected silently while an update runs; Unity logs an error for layout registration
			// during its layout phase.
			if (s_Running || s_Layout.Contains(element)) return false;
			s_Layout.Add(element);
			return true;
		}
		public static void RegisterCanvasElementForGraphicRebuild(ICanvasElement element) => TryRegisterCanvasElementForGraphicRebuild(element);
		public static bool TryRegisterCanvasElementForGraphicRebuild(ICanvasElement element)
		{
			Subscribe();
			// s_Running covers the whole update, so a graphic dirtied during the layout phase, for
			// example by a resize, is dropped here until it is dirtied again; Unity refuses
			// graphic registration only during its graphic phase, logging an error, and rebuilds
			// such a graphic in the same frame.
			if (s_Running || s_Graphic.Contains(element)) return false;
			s_Graphic.Add(element);
			return true;
		}
		public static void UnRegisterCanvasElementForRebuild(ICanvasElement element)
		{
			s_Layout.Remove(element);
			s_Graphic.Remove(element);
		}

		static void PerformUpdate()
		{
			s_Running = true;
			try
			{
				// Unity sorts the layout queue by hierarchy depth, parents first, before
				// rebuilding; this stub keeps registration order.
				var layout = s_Layout.ToArray();
				s_Layout.Clear();
				for (int i = 0; i <= (int)CanvasUpdate.PostLayout; i++)
					foreach (var e in layout)
						if (!e.IsDestroyed())
							try { e.Rebuild((CanvasUpdate)i); } catch (Exception ex) { Debug.LogException(ex); }
				foreach (var e in layout) if (!e.IsDestroyed()) e.LayoutComplete();
				var graphics = s_Graphic.ToArray();
				s_Graphic.Clear();
				for (int i = (int)CanvasUpdate.PreRender; i < (int)CanvasUpdate.MaxUpdateValue; i++)
					foreach (var e in graphics)
						if (!e.IsDestroyed())
							try { e.Rebuild((CanvasUpdate)i); } catch (Exception ex) { Debug.LogException(ex); }
				foreach (var e in graphics) if (!e.IsDestroyed()) e.GraphicUpdateComplete();
			}
			finally { s_Running = false; }
		}
	}
}
