// Stand-in for the Unity engine (UnityEngine.EventSystems): UIBehaviour, EventSystem (with the modified
// uGUI's IsExternalInputFieldFocusedCallback hook), event data, raycasters, handler interfaces and
// ExecuteEvents. Pointer events reach handlers through ExecuteEvents when a host or input module sends them.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
	// The modified uGUI's visibility test: the object is active and no canvas above it is switched
	// off or no canvas group above it is fully transparent.
	public static class UIHelper
	{
		public static bool IsVisible(Transform transform)
		{
			if (transform == null || !transform.gameObject.activeInHierarchy) return false;
			for (var t = transform; t != null; t = t.parent)
			{
				var canvas = t.GetComponent<Canvas>();
				if (canvas != null && !canvas.enabled) return false;
				var group = t.GetComponent<CanvasGroup>();
				if (group != null && group.alpha <= 0f) return false;
			}
			return true;
		}

		public static bool IsVisible(UIBehaviour element) => element != null && element.isActiveAndEnabled && IsVisible(element.transform);

		public static bool IsVisible(Canvas canvas) => canvas != null && canvas.enabled && IsVisible(canvas.transform);
	}

	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
		public virtual bool IsActive() => isActiveAndEnabled;
		protected virtual void OnValidate() { }
		protected virtual void Reset() { }
		protected virtual void OnRectTransformDimensionsChange() { }
		protected virtual void OnBeforeTransformParentChanged() { }
		protected virtual void OnTransformParentChanged() { }
		protected virtual void OnDidApplyAnimationProperties() { }
		public bool IsDestroyed() => this == null;
	}

	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
	public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
	public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
	public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

	public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

	public abstract class AbstractEventData
	{
		protected bool m_Used;
		public virtual void Reset() { m_Used = false; }
		public virtual void Use() { m_Used = true; }
		public virtual bool used => m_Used;
	}

	public class BaseEventData : AbstractEventData
	{
		readonly EventSystem m_EventSystem;
		public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
		public BaseInputModule currentInputModule => m_EventSystem != null ? m_EventSystem.currentInputModule : null;
		public GameObject selectedObject
		{
			get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
			set => m_EventSystem?.SetSelectedGameObject(value, this);
		}
	}

	public class AxisEventData : BaseEventData
	{
		public Vector2 moveVector { get; set; }
		public MoveDirection moveDir { get; set; }
		public AxisEventData(EventSystem eventSystem) : base(eventSystem) { moveVector = Vector2.zero; moveDir = MoveDirection.None; }
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public List<GameObject> hovered = new List<GameObject>();

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

		/// <summary>
		/// Nothing in this stub can set lastPress, so it stays null, unlike Unity, where assigning
		/// pointerPress stores the previous press here.
		/// </summary>
		public GameObject lastPress { get; private set; }
		public GameObject pointerDrag { get; set; }
		public RaycastResult pointerCurrentRaycast { get; set; }
		public RaycastResult pointerPressRaycast { get; set; }
		public int pointerId { get; set; } = -1;
		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Vector2 pressPosition { get; set; }
		public int clickCount { get; set; }
		public Vector2 scrollDelta { get; set; }
		public bool useDragThreshold { get; set; } = true;
		public bool dragging { get; set; }
		public InputButton button { get; set; }
		public Camera pressEventCamera => pointerPressRaycast.module == null ? null : pointerPressRaycast.module.eventCamera;
	}

	public struct RaycastResult
	{
		GameObject m_GameObject;

		public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
		public BaseRaycaster module;
		public float distance;
		public float index;
		public int depth;
		public int sortingLayer;
		public int sortingOrder;
		public Vector3 worldPosition;
		public Vector3 worldNormal;
		public Vector2 screenPosition;
		public bool isValid => module != null && gameObject != null;
		public void Clear() { this = default(RaycastResult); }
		public override string ToString() => isValid ? "Name: " + gameObject + "\nmodule: " + module + "\ndistance: " + distance + "\ndepth: " + depth : "";
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
		internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

		public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
		public abstract Camera eventCamera { get; }
		public virtual int sortOrderPriority => int.MinValue;
		public virtual int renderOrderPriority => int.MinValue;
		public BaseRaycaster rootRaycaster
		{
			get
			{
				BaseRaycaster root = this;
				for (var t = transform.parent; t != null; t = t.parent)
				{
					var r = t.GetComponent<BaseRaycaster>();
					if (r != null) root = r;
				}
				return root;
			}
		}

		protected override void OnEnable() { base.OnEnable(); s_Raycasters.Add(this); }
		protected override void OnDisable() { s_Raycasters.Remove(this); base.OnDisable(); }
		public override string ToString() => "Name: " + gameObject + "\neventCamera: " + eventCamera + "\nsortOrderPriority: " + sortOrderPriority + "\nrenderOrderPriority: " + renderOrderPriority;
	}

	public abstract class BaseInputModule : UIBehaviour
	{
		/// <summary>
		/// This returns EventSystem.current, unlike Unity, where a module uses the EventSystem
		/// component on its own GameObject.
		/// </summary>
		protected EventSystem eventSystem => EventSystem.current;
		public abstract void Process();
		public virtual bool IsPointerOverGameObject(int pointerId) => false;
		public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
	}

	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();
		GameObject m_CurrentSelected;
		bool m_SelectionGuard;

		// Hook of the modified uGUI: lets code outside uGUI (the project's own text fields) report keyboard focus.
		public static Func<bool> IsExternalInputFieldFocusedCallback;

		public static EventSystem current
		{
			get => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
			set
			{
				// An EventSystem that is not in the list is ignored silently here, where Unity
				// logs an error.
				int i = s_EventSystems.IndexOf(value);
				if (i > 0) { s_EventSystems.RemoveAt(i); s_EventSystems.Insert(0, value); }
			}
		}

		public int pixelDragThreshold { get; set; } = 10;
		public GameObject currentSelectedGameObject => m_CurrentSelected;
		/// <summary>
		/// This takes the first BaseInputModule component whether or not it is enabled, unlike
		/// Unity, which tracks the active module chosen among the object's modules.
		/// </summary>
		public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
		public bool alreadySelecting => m_SelectionGuard;
		/// <summary>
		/// This is always true here, whereas Unity tracks application focus and reports false while
		/// the player window is unfocused.
		/// </summary>
		public bool isFocused => true;

		// Modified uGUI: an InputField of uGUI is focused, or the external callback reports a focused field.
		public bool IsInputFieldFocused
		{
			get
			{
				if (m_CurrentSelected != null)
				{
					var input = m_CurrentSelected.GetComponent<InputField>();
					if (input != null && input.isFocused) return true;
				}
				if (IsExternalInputFieldFocusedCallback == null) return false;
				foreach (Func<bool> f in IsExternalInputFieldFocusedCallback.GetInvocationList())
					if (f()) return true;
				return false;
			}
		}

		protected override void OnEnable() { base.OnEnable(); s_EventSystems.Add(this); }
		protected override void OnDisable() { s_EventSystems.Remove(this); base.OnDisable(); }

		public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
		{
			if (m_SelectionGuard)
			{
				Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
				return;
			}
			m_SelectionGuard = true;
			if (selected != m_CurrentSelected)
			{
				ExecuteEvents.Execute<IDeselectHandler>(m_CurrentSelected, pointer, (h, d) => h.OnDeselect(d));
				m_CurrentSelected = selected;
				ExecuteEvents.Execute<ISelectHandler>(m_CurrentSelected, pointer, (h, d) => h.OnSelect(d));
			}
			m_SelectionGuard = false;
		}

		// Raycasts through every active raycaster, nearest first by priority, depth and distance.
		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
			foreach (var r in BaseRaycaster.s_Raycasters.ToArray())
				if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
			// This ordering skips the event cameras' depth and the sortingLayer comparison that
			// Unity's comparer applies before the priorities and sortingOrder.
			raycastResults.Sort((a, b) =>
			{
				if (a.module != b.module && a.module != null && b.module != null)
				{
					int c = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
					if (c != 0) return c;
					c = b.module.renderOrderPriority.CompareTo(a.module.renderOrderPriority);
					if (c != 0) return c;
				}
				if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
				if (a.depth != b.depth && a.module != null && a.module.rootRaycaster == b.module?.rootRaycaster) return b.depth.CompareTo(a.depth);
				if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
				return a.index.CompareTo(b.index);
			});
		}

		public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
		public bool IsPointerOverGameObject(int pointerId)
		{
			// This raycasts at the mouse position and ignores pointerId, unlike Unity, which asks
			// the current input module about that pointer.
			var data = new PointerEventData(this) { position = Input.mousePosition };
			var results = new List<RaycastResult>();
			RaycastAll(data, results);
			return results.Count > 0;
		}

		protected virtual void Update()
		{
			if (current != this) return;
			var module = currentInputModule;
			if (module != null && module.ShouldActivateModule()) module.Process();
		}
	}

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		public static EventFunction<IDropHandler> dropHandler => (h, d) => h.OnDrop((PointerEventData)d);
		public static EventFunction<ICancelHandler> cancelHandler => (h, d) => h.OnCancel(d);

		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			if (target == null) return false;
			var handlers = new List<T>();
			foreach (var c in target.GetComponents<Component>())
				if (c is T h && LayoutRebuilder.IsEnabled(c)) handlers.Add(h);
			foreach (var h in handlers)
			{
				try { functor(h, eventData); }
				catch (Exception e) { Debug.LogException(e); }
			}
			return handlers.Count > 0;
		}

		public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
		{
			if (go == null) return false;
			foreach (var c in go.GetComponents<Component>())
				if (c is T && LayoutRebuilder.IsEnabled(c)) return true;
			return false;
		}

		public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
		{
			for (var t = root != null ? root.transform : null; t != null; t = t.parent)
				if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
			return null;
		}
	}
}
