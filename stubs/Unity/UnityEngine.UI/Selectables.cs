// Stand-in for the Unity engine (UnityEngine.UI): Selectable and the widgets built on it (Button, Slider,
// Scrollbar, InputField with the modified uGUI's spell-checker hooks) and ScrollRect.
// Widgets react to the event-system calls (pointer, drag, scroll, select, key events) and keep their values.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	/// <summary>
	/// Imitates UnityEngine.UI's selectable widgets. Selectable tracks pointer, selection and
	/// interactable state and tints its target graphic for the resulting state. Button, Slider,
	/// Scrollbar, ScrollRect and InputField turn event-system callbacks into stored values and
	/// UnityEvent invocations, and nothing here moves handles or fills or runs layout.
	/// </summary>
	[Serializable]
	public struct ColorBlock : IEquatable<ColorBlock>
	{
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color pressedColor { get; set; }
		public Color selectedColor { get; set; }
		public Color disabledColor { get; set; }
		public float colorMultiplier { get; set; }
		public float fadeDuration { get; set; }

		public static ColorBlock defaultColorBlock => new ColorBlock
		{
			normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
			pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
			disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
		};

		public bool Equals(ColorBlock other) => normalColor == other.normalColor && highlightedColor == other.highlightedColor && pressedColor == other.pressedColor
			&& selectedColor == other.selectedColor && disabledColor == other.disabledColor && colorMultiplier == other.colorMultiplier && fadeDuration == other.fadeDuration;
		public override bool Equals(object obj) => obj is ColorBlock c && Equals(c);
		public override int GetHashCode() => normalColor.GetHashCode() ^ pressedColor.GetHashCode();
	}

	[Serializable]
	public struct Navigation
	{
		[Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
		public Mode mode { get; set; }
		public Selectable selectOnUp { get; set; }
		public Selectable selectOnDown { get; set; }
		public Selectable selectOnLeft { get; set; }
		public Selectable selectOnRight { get; set; }
		public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
	}

	[DisallowMultipleComponent]
	public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
	{
		public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
		protected enum SelectionState { Normal = 0, Highlighted = 1, Pressed = 2, Selected = 3, Disabled = 4 }

		protected static readonly List<Selectable> s_Selectables = new List<Selectable>();

		[SerializeField] bool m_Interactable = true;
		[SerializeField] Graphic m_TargetGraphic;
		[SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
		bool isPointerInside, isPointerDown, hasSelection;

		public Navigation navigation { get; set; } = Navigation.defaultNavigation;
		public Transition transition { get; set; } = Transition.ColorTint;
		public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
		public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
		public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
		public Animator animator => GetComponent<Animator>();
		public bool interactable
		{
			get => m_Interactable;
			set
			{
				if (m_Interactable == value) return;
				m_Interactable = value;
				if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
					EventSystem.current.SetSelectedGameObject(null);
				OnSetProperty();
			}
		}

		protected SelectionState currentSelectionState
		{
			get
			{
				if (!IsInteractable()) return SelectionState.Disabled;
				if (isPointerDown) return SelectionState.Pressed;
				if (hasSelection) return SelectionState.Selected;
				if (isPointerInside) return SelectionState.Highlighted;
				return SelectionState.Normal;
			}
		}

		protected override void Awake()
		{
			if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
		}
		protected override void OnEnable()
		{
			base.OnEnable();
			s_Selectables.Add(this);
			if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
			isPointerDown = false;
			DoStateTransition(currentSelectionState, true);
		}
		protected override void OnDisable()
		{
			s_Selectables.Remove(this);
			InstantClearState();
			base.OnDisable();
		}

		// interactable, and no CanvasGroup above forbids interaction
		public virtual bool IsInteractable()
		{
			if (!m_Interactable) return false;
			for (var t = transform; t != null; t = t.parent)
			{
				var g = t.GetComponent<CanvasGroup>();
				if (g != null && g.enabled)
				{
					if (!g.interactable) return false;
					if (g.ignoreParentGroups) break;
				}
			}
			return true;
		}

		void OnSetProperty() => DoStateTransition(currentSelectionState, false);

		protected virtual void InstantClearState()
		{
			isPointerInside = false;
			isPointerDown = false;
			hasSelection = false;
			DoStateTransition(currentSelectionState, true);
		}

		protected virtual void DoStateTransition(SelectionState state, bool instant)
		{
			// Only ColorTint is drawn in this stub. Unity also swaps sprites for SpriteSwap and
			// sets animator triggers for Animation, and both of these do nothing here.
			if (transition != Transition.ColorTint || m_TargetGraphic == null) return;
			Color tint;
			switch (state)
			{
				case SelectionState.Highlighted: tint = m_Colors.highlightedColor; break;
				case SelectionState.Pressed: tint = m_Colors.pressedColor; break;
				case SelectionState.Selected: tint = m_Colors.selectedColor; break;
				case SelectionState.Disabled: tint = m_Colors.disabledColor; break;
				default: tint = m_Colors.normalColor; break;
			}
			m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
		}

		protected bool IsHighlighted() => IsActive() && IsInteractable() && isPointerInside && !isPointerDown && !hasSelection;
		protected bool IsPressed() => IsActive() && IsInteractable() && isPointerDown;

		/// <summary>
		/// These four methods always return the explicit field, whatever navigation.mode is. In
		/// Unity only Explicit mode uses these fields: Automatic, Horizontal and Vertical modes
		/// search for the nearest selectable in that direction, and None gives null.
		/// </summary>
		public virtual Selectable FindSelectableOnLeft() => navigation.selectOnLeft;
		public virtual Selectable FindSelectableOnRight() => navigation.selectOnRight;
		public virtual Selectable FindSelectableOnUp() => navigation.selectOnUp;
		public virtual Selectable FindSelectableOnDown() => navigation.selectOnDown;

		public virtual void OnMove(AxisEventData eventData)
		{
			Selectable next = null;
			switch (eventData.moveDir)
			{
				case MoveDirection.Left: next = FindSelectableOnLeft(); break;
				case MoveDirection.Right: next = FindSelectableOnRight(); break;
				case MoveDirection.Up: next = FindSelectableOnUp(); break;
				case MoveDirection.Down: next = FindSelectableOnDown(); break;
			}
			if (next != null && next.IsActive()) { eventData.selectedObject = next.gameObject; eventData.Use(); }
		}

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
				EventSystem.current.SetSelectedGameObject(gameObject, eventData);
			isPointerDown = true;
			DoStateTransition(currentSelectionState, false);
		}
		public virtual void OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			isPointerDown = false;
			DoStateTransition(currentSelectionState, false);
		}
		public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; DoStateTransition(currentSelectionState, false); }
		public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; DoStateTransition(currentSelectionState, false); }
		public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
		public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }

		public virtual void Select()
		{
			if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
			EventSystem.current.SetSelectedGameObject(gameObject);
		}
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable] public class ButtonClickedEvent : UnityEvent { }

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
		public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

		void Press()
		{
			if (!IsActive() || !IsInteractable()) return;
			m_OnClick.Invoke();
		}
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			Press();
		}
		/// <summary>
		/// This only invokes onClick. Unity's Button also shows the Pressed state briefly after a
		/// submit and then fades back.
		/// </summary>
		public virtual void OnSubmit(BaseEventData eventData) => Press();
	}

	public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
	{
		public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
		[Serializable] public class SliderEvent : UnityEvent<float> { }

		[SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
		[SerializeField] bool m_WholeNumbers;
		[SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

		public RectTransform fillRect { get; set; }
		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }
		public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
		public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
		public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }
		public float normalizedValue
		{
			get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
			set => this.value = Mathf.Lerp(minValue, maxValue, value);
		}

		public virtual void SetValueWithoutNotify(float input) => Set(input, false);
		protected virtual void Set(float input, bool sendCallback = true)
		{
			float v = Mathf.Clamp(input, minValue, maxValue);
			if (m_WholeNumbers) v = Mathf.Round(v);
			if (m_Value == v) return;
			m_Value = v;
			// The value is stored and reported, but fillRect and handleRect are never moved.
			// Unity's Slider updates those visuals whenever the value changes.
			if (sendCallback) m_OnValueChanged.Invoke(v);
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			base.OnPointerDown(eventData);
			// This runs for any mouse button and always jumps the value to the pointer. Unity's
			// Slider ignores presses that are not left-button, and a press on the handle keeps the
			// grab offset instead of jumping.
			UpdateDrag(eventData);
		}
		public virtual void OnDrag(PointerEventData eventData) => UpdateDrag(eventData);
		public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

		void UpdateDrag(PointerEventData eventData)
		{
			var area = handleRect != null && handleRect.parent is RectTransform hp ? hp : fillRect != null && fillRect.parent is RectTransform fp ? fp : transform as RectTransform;
			if (area == null || !IsInteractable()) return;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out var local)) return;
			int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
			float n = Mathf.Clamp01((local - area.rect.position)[axis] / area.rect.size[axis]);
			normalizedValue = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - n : n;
		}
	}

	public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
	{
		public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
		[Serializable] public class ScrollEvent : UnityEvent<float> { }

		[SerializeField] float m_Value, m_Size = 0.2f;
		[SerializeField] int m_NumberOfSteps;
		[SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

		public RectTransform handleRect { get; set; }
		public Direction direction { get; set; }
		public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
		public int numberOfSteps { get => m_NumberOfSteps; set { m_NumberOfSteps = value; Set(m_Value); } }
		public float value
		{
			get
			{
				float v = m_Value;
				if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
				return v;
			}
			set => Set(value);
		}

		public virtual void SetValueWithoutNotify(float input) => Set(input, false);
		void Set(float input, bool sendCallback = true)
		{
			float v = Mathf.Clamp01(input);
			if (m_Value == v) return;
			m_Value = v;
			if (sendCallback) m_OnValueChanged.Invoke(value);
		}

		Vector2 m_Offset;
		/// <summary>
		/// m_Offset is only reset and never read, so a drag centres the handle under the pointer.
		/// Unity's Scrollbar keeps the offset at which the handle was grabbed, and a press on the
		/// track pages toward the pointer, which this stub lacks.
		/// </summary>
		public virtual void OnBeginDrag(PointerEventData eventData) { m_Offset = Vector2.zero; }
		public virtual void OnDrag(PointerEventData eventData)
		{
			var area = handleRect != null ? handleRect.parent as RectTransform : null;
			if (area == null || !IsInteractable()) return;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out var local)) return;
			int axis = direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
			float remaining = area.rect.size[axis] * (1f - m_Size);
			if (remaining <= 0f) return;
			float n = Mathf.Clamp01(((local - area.rect.position)[axis] - area.rect.size[axis] * m_Size * 0.5f) / remaining);
			value = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - n : n;
		}
		public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
	}

	[SelectionBase]
	[RequireComponent(typeof(RectTransform))]
	public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler, ICanvasElement, ILayoutElement, ILayoutGroup
	{
		public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
		[Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

		[SerializeField] RectTransform m_Content, m_Viewport;
		[SerializeField] Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
		[SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
		Vector2 m_PointerStartLocalCursor, m_ContentStartPosition, m_PrevPosition;
		bool m_Dragging;

		public RectTransform content { get => m_Content; set => m_Content = value; }
		public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
		public bool horizontal { get; set; } = true;
		public bool vertical { get; set; } = true;
		public MovementType movementType { get; set; } = MovementType.Elastic;
		public bool inertia { get; set; } = true;
		public float scrollSensitivity { get; set; } = 1f;
		public Vector2 velocity { get; set; }
		public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public Scrollbar horizontalScrollbar
		{
			get => m_HorizontalScrollbar;
			set { m_HorizontalScrollbar?.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition); m_HorizontalScrollbar = value; m_HorizontalScrollbar?.onValueChanged.AddListener(SetHorizontalNormalizedPosition); }
		}
		public Scrollbar verticalScrollbar
		{
			get => m_VerticalScrollbar;
			set { m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVerticalNormalizedPosition); m_VerticalScrollbar = value; m_VerticalScrollbar?.onValueChanged.AddListener(SetVerticalNormalizedPosition); }
		}
		protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

		// content bounds in the view's space
		Bounds ContentBounds()
		{
			if (m_Content == null) return new Bounds();
			var corners = new Vector3[4];
			m_Content.GetWorldCorners(corners);
			var toView = viewRect.worldToLocalMatrix;
			var b = new Bounds(toView.MultiplyPoint3x4(corners[0]), Vector3.zero);
			for (int i = 1; i < 4; i++) b.Encapsulate(toView.MultiplyPoint3x4(corners[i]));
			return b;
		}
		Bounds ViewBounds() => new Bounds(viewRect.rect.center, viewRect.rect.size);

		public Vector2 normalizedPosition
		{
			get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
			set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
		}
		public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
		public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
		protected virtual void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
		protected virtual void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

		float GetNormalizedPosition(int axis)
		{
			var cb = ContentBounds(); var vb = ViewBounds();
			if (cb.size[axis] <= vb.size[axis] || Mathf.Approximately(cb.size[axis], vb.size[axis]))
				return vb.min[axis] > cb.min[axis] ? 1f : 0f;
			return (vb.min[axis] - cb.min[axis]) / (cb.size[axis] - vb.size[axis]);
		}

		/// <summary>
		/// This stub moves localPosition, zeroes both velocity axes and raises onValueChanged here
		/// as well as in LateUpdate. Unity moves anchoredPosition, zeroes only this axis's velocity
		/// and raises the event from LateUpdate.
		/// </summary>
		protected virtual void SetNormalizedPosition(float value, int axis)
		{
			if (m_Content == null) return;
			var cb = ContentBounds(); var vb = ViewBounds();
			float hidden = cb.size[axis] - vb.size[axis];
			float contentBoundsMinPosition = vb.min[axis] - value * hidden;
			float newLocal = m_Content.localPosition[axis] + contentBoundsMinPosition - cb.min[axis];
			var lp = m_Content.localPosition;
			if (Mathf.Abs(lp[axis] - newLocal) > 0.01f)
			{
				lp[axis] = newLocal;
				m_Content.localPosition = lp;
				velocity = Vector2.zero;
				m_OnValueChanged.Invoke(normalizedPosition);
			}
		}

		public virtual void OnScroll(PointerEventData data)
		{
			if (!IsActive() || m_Content == null) return;
			var delta = data.scrollDelta;
			delta.y *= -1;
			if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
			if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
			var pos = m_Content.anchoredPosition + delta * scrollSensitivity;
			SetContentAnchoredPosition(pos);
		}

		public virtual void OnInitializePotentialDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			velocity = Vector2.zero;
		}
		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
			m_PointerStartLocalCursor = Vector2.zero;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
			m_ContentStartPosition = m_Content.anchoredPosition;
			m_Dragging = true;
		}
		public virtual void OnEndDrag(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			m_Dragging = false;
		}
		public virtual void OnDrag(PointerEventData eventData)
		{
			if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
			var pointerDelta = localCursor - m_PointerStartLocalCursor;
			SetContentAnchoredPosition(m_ContentStartPosition + pointerDelta);
		}

		protected virtual void SetContentAnchoredPosition(Vector2 position)
		{
			if (!horizontal) position.x = m_Content.anchoredPosition.x;
			if (!vertical) position.y = m_Content.anchoredPosition.y;
			if (position != m_Content.anchoredPosition)
			{
				m_Content.anchoredPosition = position;
				if (movementType == MovementType.Clamped)
				{
					SetNormalizedPosition(Mathf.Clamp01(horizontalNormalizedPosition), 0);
					SetNormalizedPosition(Mathf.Clamp01(verticalNormalizedPosition), 1);
				}
			}
		}

		/// <summary>
		/// This only syncs the scrollbars and raises onValueChanged when the content has moved.
		/// Unity's LateUpdate also applies inertia from velocity and the elastic pull back into
		/// bounds, so Elastic and inertia have no effect here. Scrollbar sizes are never set here
		/// either.
		/// </summary>
		protected virtual void LateUpdate()
		{
			if (m_Content == null) return;
			var pos = m_Content.anchoredPosition;
			if (pos != m_PrevPosition)
			{
				m_PrevPosition = pos;
				m_HorizontalScrollbar?.SetValueWithoutNotify(horizontalNormalizedPosition);
				m_VerticalScrollbar?.SetValueWithoutNotify(verticalNormalizedPosition);
				m_OnValueChanged.Invoke(normalizedPosition);
			}
		}

		/// <summary>
		/// These methods are empty here. Unity's ScrollRect refreshes bounds and scrollbars in
		/// Rebuild, and lays out the viewport for auto-hiding scrollbars in SetLayoutHorizontal and
		/// SetLayoutVertical.
		/// </summary>
		public virtual void Rebuild(CanvasUpdate executing) { }
		public virtual void LayoutComplete() { }
		public virtual void GraphicUpdateComplete() { }
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth => -1f;
		public virtual float preferredWidth => -1f;
		public virtual float flexibleWidth => -1f;
		public virtual float minHeight => -1f;
		public virtual float preferredHeight => -1f;
		public virtual float flexibleHeight => -1f;
		public virtual int layoutPriority => -1;
		public virtual void SetLayoutHorizontal() { }
		public virtual void SetLayoutVertical() { }
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class SelectionBaseAttribute : Attribute { }

	public class InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICanvasElement, ILayoutElement
	{
		public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
		public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
		protected enum EditState { Continue = 0, Finish = 1 }

		public delegate char OnValidateInput(string text, int charIndex, char addedChar);
		[Serializable] public class SubmitEvent : UnityEvent<string> { }
		[Serializable] public class OnChangeEvent : UnityEvent<string> { }

		// State of the edited text handed to the spell-checker hooks (modified uGUI).
		public struct ParamsOfEditedText
		{
			public string text;
			public int caretPosition;
			public float modificationTime;
		}

		public delegate ICollection<RangeInt> IncorrectedWordDeterminerDelegate(ParamsOfEditedText currentParams, ref ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes);

		// Spell-checker hooks of the modified uGUI, set once by the application.
		public static Func<Vector2, float, string, Action<string>, Color> SpellCheckerMenuVisualizer;
		public static Action ContextMenuHider;
		public static IncorrectedWordDeterminerDelegate IncorrectedWordDeterminer;
		public static Func<string, int, ICollection<RangeInt>, string> IncorrectWordsHighlighter;
		public static Func<string, int, int> HighlightedText2PlaneTextConverter;
		public static Func<int, int, ICollection<RangeInt>, int> CursorCorrector;
		public static Func<bool> SpellCheckerAviabilityDeterminer;

		[SerializeField] protected Text m_TextComponent;
		[SerializeField] protected Graphic m_Placeholder;
		[SerializeField] protected string m_Text = string.Empty;
		[SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
		[SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
		bool m_HasFocus, m_WasCanceled;
		string m_OriginalText = "";
		int m_CaretPosition, m_SelectPosition;
		ParamsOfEditedText m_CachedParams;
		ICollection<RangeInt> m_IncorrectWords = new List<RangeInt>();

		public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
		public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
		public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
		public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
		public OnValidateInput onValidateInput { get; set; }
		public ContentType contentType { get; set; }
		public LineType lineType { get; set; }
		public int characterLimit { get; set; }
		public bool readOnly { get; set; }
		public bool multiLine => lineType != LineType.SingleLine;
		public bool isFocused => m_HasFocus;
		public bool wasCanceled => m_WasCanceled;
		public char asteriskChar { get; set; } = '*';
		public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
		public int caretPosition { get => m_CaretPosition; set { m_CaretPosition = m_SelectPosition = ClampPos(value); } }
		int ClampPos(int pos) => Mathf.Clamp(pos, 0, m_Text.Length);

		public string text { get => m_Text; set => SetText(value, true); }
		public void SetTextWithoutNotify(string input) => SetText(input, false);

		/// <summary>
		/// This only truncates to characterLimit. Unity's InputField also drops null characters,
		/// strips newlines and tabs in single-line fields, and runs each character through
		/// onValidateInput or the content type's validation.
		/// </summary>
		void SetText(string value, bool sendCallback)
		{
			value = value ?? "";
			if (m_Text == value) return;
			if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
			m_Text = value;
			m_CaretPosition = ClampPos(m_CaretPosition);
			m_SelectPosition = ClampPos(m_SelectPosition);
			if (sendCallback) m_OnValueChanged.Invoke(m_Text);
			UpdateLabel();
		}

		/// <summary>
		/// The field takes focus at once here. Unity's InputField defers activation to its next
		/// LateUpdate, and it also requires the field to be interactable and its text component to
		/// have a font.
		/// </summary>
		public void ActivateInputField()
		{
			if (m_TextComponent == null || !isActiveAndEnabled) return;
			if (!m_HasFocus)
			{
				m_HasFocus = true;
				m_WasCanceled = false;
				m_OriginalText = m_Text;
				SelectAll();
			}
			UpdateLabel();
		}
		public void DeactivateInputField()
		{
			if (!m_HasFocus) return;
			m_HasFocus = false;
			ContextMenuHider?.Invoke();
			if (m_WasCanceled) SetText(m_OriginalText, true);
			m_CaretPosition = m_SelectPosition = 0;
			m_OnEndEdit.Invoke(m_Text);
			UpdateLabel();
		}

		public override void OnSelect(BaseEventData eventData)
		{
			base.OnSelect(eventData);
			ActivateInputField();
		}
		public override void OnDeselect(BaseEventData eventData)
		{
			DeactivateInputField();
			base.OnDeselect(eventData);
		}
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left) return;
			ActivateInputField();
		}
		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (!IsActive() || !IsInteractable()) return;
			if (!isFocused) ActivateInputField();
		}
		/// <summary>
		/// These drag handlers are empty here. In Unity, dragging inside the field selects text.
		/// </summary>
		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }

		// Pending key events of this frame, applied to the text (engine: Event.PopEvent in OnUpdateSelected).
		public virtual void OnUpdateSelected(BaseEventData eventData)
		{
			if (!isFocused) return;
			var e = new Event();
			bool consumed = false;
			while (Event.PopEvent(e))
			{
				if (e.rawType == EventType.KeyDown)
				{
					consumed = true;
					if (KeyPressed(e) == EditState.Finish) { DeactivateInputField(); break; }
				}
			}
			if (consumed) UpdateLabel();
			eventData.Use();
		}

		protected EditState KeyPressed(Event evt)
		{
			bool ctrl = evt.control || evt.command;
			switch (evt.keyCode)
			{
				case KeyCode.Backspace: if (!readOnly) Backspace(); return EditState.Continue;
				case KeyCode.Delete: if (!readOnly) ForwardSpace(); return EditState.Continue;
				// Shift is ignored for Home, End and the arrows, and Ctrl is ignored for the
				// arrows. In Unity, Shift extends the selection and Ctrl moves the caret by whole
				// words.
				case KeyCode.Home: caretPosition = 0; return EditState.Continue;
				case KeyCode.End: caretPosition = m_Text.Length; return EditState.Continue;
				case KeyCode.LeftArrow: caretPosition = Math.Min(m_CaretPosition, m_SelectPosition) - (HasSelection ? 0 : 1); return EditState.Continue;
				case KeyCode.RightArrow: caretPosition = Math.Max(m_CaretPosition, m_SelectPosition) + (HasSelection ? 0 : 1); return EditState.Continue;
				case KeyCode.A: if (ctrl) { SelectAll(); return EditState.Continue; } break;
				case KeyCode.C: if (ctrl) { if (HasSelection) GUIUtility.systemCopyBuffer = SelectedString; return EditState.Continue; } break;
				case KeyCode.V: if (ctrl) { if (!readOnly) Append(GUIUtility.systemCopyBuffer); return EditState.Continue; } break;
				case KeyCode.X: if (ctrl) { if (HasSelection) { GUIUtility.systemCopyBuffer = SelectedString; if (!readOnly) DeleteSelection(); } return EditState.Continue; } break;
				case KeyCode.Return:
				case KeyCode.KeypadEnter:
					if (lineType != LineType.MultiLineNewline) return EditState.Finish;
					break;
				case KeyCode.Escape:
					m_WasCanceled = true;
					return EditState.Finish;
			}
			char c = evt.character;
			if (!multiLine && (c == '\t' || c == '\r' || c == '\n')) return EditState.Continue;
			if (c == '\r' || c == 3) c = '\n';
			if (c != 0 && !readOnly) Append(c);
			return EditState.Continue;
		}

		bool HasSelection => m_CaretPosition != m_SelectPosition;
		string SelectedString
		{
			get
			{
				int a = Math.Min(m_CaretPosition, m_SelectPosition), b = Math.Max(m_CaretPosition, m_SelectPosition);
				return m_Text.Substring(a, b - a);
			}
		}
		void DeleteSelection()
		{
			int a = Math.Min(m_CaretPosition, m_SelectPosition), b = Math.Max(m_CaretPosition, m_SelectPosition);
			SetText(m_Text.Substring(0, a) + m_Text.Substring(b), true);
			m_CaretPosition = m_SelectPosition = a;
		}
		void Backspace()
		{
			if (HasSelection) { DeleteSelection(); return; }
			if (m_CaretPosition == 0) return;
			int p = m_CaretPosition - 1;
			SetText(m_Text.Remove(p, 1), true);
			m_CaretPosition = m_SelectPosition = p;
		}
		void ForwardSpace()
		{
			if (HasSelection) { DeleteSelection(); return; }
			if (m_CaretPosition >= m_Text.Length) return;
			SetText(m_Text.Remove(m_CaretPosition, 1), true);
		}
		protected virtual void Append(string input)
		{
			if (input == null) return;
			foreach (var c in input) Append(c);
		}
		protected virtual void Append(char input)
		{
			if (readOnly) return;
			if (onValidateInput != null) input = onValidateInput(m_Text, m_CaretPosition, input);
			else if (!IsValidChar(input)) return;
			if (input == 0) return;
			if (HasSelection) DeleteSelection();
			if (characterLimit > 0 && m_Text.Length >= characterLimit) return;
			int p = m_CaretPosition;
			SetText(m_Text.Insert(p, input.ToString()), true);
			m_CaretPosition = m_SelectPosition = p + 1;
		}
		/// <summary>
		/// Name and EmailAddress accept every character here, unlike Unity, which has its own
		/// validation for each. Alphanumeric accepts any Unicode letter or digit here, whereas
		/// Unity accepts only ASCII letters and digits.
		/// </summary>
		bool IsValidChar(char c)
		{
			switch (contentType)
			{
				case ContentType.IntegerNumber: case ContentType.Pin: return char.IsDigit(c) || (c == '-' && m_CaretPosition == 0 && !m_Text.Contains("-"));
				case ContentType.DecimalNumber: return char.IsDigit(c) || (c == '-' && m_CaretPosition == 0 && !m_Text.Contains("-")) || ((c == '.' || c == ',') && !m_Text.Contains(".") && !m_Text.Contains(","));
				case ContentType.Alphanumeric: return char.IsLetterOrDigit(c);
				default: return true;
			}
		}

		public void SelectAll()
		{
			m_CaretPosition = m_Text.Length;
			m_SelectPosition = 0;
		}

		// Shows the text (masked for passwords, with spell-check highlighting when the hooks are set) in the label.
		protected void UpdateLabel()
		{
			if (m_TextComponent == null) return;
			string shown = contentType == ContentType.Password || contentType == ContentType.Pin ? new string(asteriskChar, m_Text.Length) : m_Text;
			bool spellCheck = m_HasFocus && SpellCheckerAviabilityDeterminer != null && SpellCheckerAviabilityDeterminer() && IncorrectedWordDeterminer != null;
			if (spellCheck)
			{
				var current = new ParamsOfEditedText { text = m_Text, caretPosition = m_CaretPosition, modificationTime = Time.realtimeSinceStartup };
				m_IncorrectWords = IncorrectedWordDeterminer(current, ref m_CachedParams, m_IncorrectWords);
				if (IncorrectWordsHighlighter != null && m_IncorrectWords != null) shown = IncorrectWordsHighlighter(shown, 0, m_IncorrectWords);
			}
			if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
			m_TextComponent.text = shown;
		}

		public virtual void Rebuild(CanvasUpdate update) { }
		public virtual void LayoutComplete() { }
		public virtual void GraphicUpdateComplete() { }
		public virtual void CalculateLayoutInputHorizontal() { }
		public virtual void CalculateLayoutInputVertical() { }
		public virtual float minWidth => 0f;
		public virtual float preferredWidth => m_TextComponent == null ? 0f : m_TextComponent.cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, m_TextComponent.GetGenerationSettings(Vector2.zero)) / m_TextComponent.pixelsPerUnit;
		public virtual float flexibleWidth => -1f;
		public virtual float minHeight => 0f;
		public virtual float preferredHeight => m_TextComponent == null ? 0f : m_TextComponent.cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, m_TextComponent.GetGenerationSettings(new Vector2(m_TextComponent.rectTransform.rect.size.x, 0f))) / m_TextComponent.pixelsPerUnit;
		public virtual float flexibleHeight => -1f;
		public virtual int layoutPriority => 1;
	}
}
