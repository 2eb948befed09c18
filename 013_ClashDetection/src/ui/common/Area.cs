/*
 * Base iGUI container that turns raw IMGUI events into hotkey, click, double-click and
 * external-click callbacks, and passes its own accessibility down to child Areas. Each draw pass
 * runs customDraw from beforeDrawItems, which filters by visibility and Active and hands the event
 * to EventDispatcher. EventDispatcher only queues matching key and mouse events with
 * HotkeysController or LayoutManager; the reaction comes later in ProcessEvent, which makes the
 * area FocusManager's hot control on press and runs ProcessClick or ProcessKeyDown.
 * WasClickProcessed is static and shared by every Area, while click timing and press positions are
 * kept per instance.
 */
using System;
using System.Linq;
using UnityEngine;
using iGUI;
using aux;
using ui6;

namespace ui.common
{
    [ExecuteInEditMode]
    public partial class Area : iGUICustomContainer, IInteractable
    {
        /// <summary>
        /// Static so that OnAfterDraw is added to root.afterDrawCallback by the first Area to
        /// Start, not once per instance.
        /// </summary>
        private static bool subscribed = false;
        /// <summary>
        /// Text flushed by OnAfterDraw as a single warning per frame, then cleared.
        /// </summary>
        private static string message = string.Empty;
        /// <summary>
        /// Passed to GUIUtility.GetControlID; seeded from a fresh Guid hash in Awake so different
        /// areas ask for ids with different hints.
        /// </summary>
        protected int hint;
        /// <summary>
        /// Stays -1 until Awake assigns the result of GenerateId.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Filled on the first FullName read and reused while non-empty.
        /// </summary>
        private string _fullName;
        [SerializeField]
        public KeyCode hotKey;
        [SerializeField]
        protected KeyCode alternativelyHotKey;
        [SerializeField]
        protected EventModifiers[] modifierKeys;
        [SerializeField]
        protected EventModifiers[] alternativelyModifierKeys;
        [SerializeField]
        private bool _passive;
        /// <summary>
        /// Combined with _passive to form Active; a parent Area sets it on its children when the
        /// parent's own Active changes.
        /// </summary>
        private bool _blocked;
        [SerializeField]
        private bool clipChildren;
        [SerializeField]
        private bool isModal;
        [SerializeField]
        private bool ProccessCkickOnMouseDown;
        private float lastClickTime;
        /// <summary>
        /// Seconds within which a second mouse click counts as a double click.
        /// </summary>
        private const float clickBetweenTime = 0.3f;
        /// <summary>
        /// Absolute position at mouse down; compared at mouse up so an element that moved in
        /// between reports no click.
        /// </summary>
        private Vector2 elementPositionOnMouseDown = Vector2.zero;
        /// <summary>
        /// Press point of the last press inside rect; reset to zero by the swipe check and by
        /// releases outside.
        /// </summary>
        private Vector2 downEventMousePosition = Vector2.zero;

        /// <summary>
        /// Asks GUIUtility for a control id keyed by hint; GetTypeForControl and FocusManager's
        /// HotControl use that id to tell this area apart.
        /// </summary>
        protected virtual int GenerateId()
        {
            var focus = !IsClicksHandlerPresent && !isModal ? FocusType.Passive : FocusType.Passive;
            return GUIUtility.GetControlID(hint, focus);
        }

        /// <summary>
        /// The setter fires IdChanged with (old, new) only when the value differs and is positive;
        /// e.g. going from -1 to 0 updates silently.
        /// </summary>
        public virtual int Id
        {
            get { return _id; }
            protected set
            {
                if (_id == value)
                    return;
                var oldId = _id;
                _id = value;
                if (_id <= 0)
                    return;
                if (IdChanged != null)
                    IdChanged(oldId, value);
            }
        }
        public event System.Action<int, int> IdChanged;
        public string FullName
        {
            get
            {
                if (string.IsNullOrEmpty(_fullName))
                    _fullName = UnityHelpers.FullName(this);
                return _fullName;
            }
        }
        public bool Visible { get { return iGUIHelper.IsVisible(this); } }
        /// <summary>
        /// True while FocusManager's hot control equals this id, which ProcessEvent sets on mouse
        /// down.
        /// </summary>
        public bool IsHotControl { get { return Singleton<FocusManager>.Instance.HotControl == this.Id; } }
        void customDraw()
        {
            var currentEvent = iGUI.iGUIElement.e;
            // While input is ignored globally, every input event is consumed with Use, so
            // GetTypeForControl below sees Used and the dispatcher does nothing with it.
            if (UIHelper.IgnoreInput)
                if (currentEvent.type != EventType.Repaint && currentEvent.type != EventType.Layout && currentEvent.type != EventType.Used)
                    currentEvent.Use();

            if (!Visible)
                return;
            var eventTypeForControl = currentEvent.GetTypeForControl(this.Id);
            // Inactive areas still let Repaint through but react to no input.
            if (!Active && eventTypeForControl != EventType.Repaint)
                return;
            EventDispatcher(eventTypeForControl, currentEvent);
        }

        protected virtual void Awake()
        {
            // Copies this area's Active state onto child Areas as Blocked, so making a parent
            // passive or blocked cascades to the Area children that All walks over.
            Func<iGUIElement, bool> func = (element) =>
            {
                var a = element as Area;
                if (a == null)
                    return false;
                a.Blocked = !this.Active;
                return true;
            };
            changeAccessibilityCallback += (active) =>
            {
                this.items.All(func);
            };
            // The hint must be set before GenerateId, which passes it to GetControlID.
            hint = Guid.NewGuid().GetHashCode();
            this.Id = GenerateId();
        }
        /// <summary>
        /// Static handler on root.afterDrawCallback that emits any text gathered in message as one
        /// warning tagged with the frame count.
        /// </summary>
        private static void OnAfterDraw(iGUIElement caller)
        {
            if (string.IsNullOrEmpty(message))
                return;

            Debug.LogWarning(string.Format("----------------------------------------- / frame: {0}\n{1}", Time.frameCount, message));
            message = string.Empty;
        }
        protected virtual void Start()
        {
            // The static flag keeps later instances from adding a duplicate handler.
            if (!subscribed)
            {
                root.afterDrawCallback += OnAfterDraw;
                subscribed = true;
            }
        }
        protected virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Builds a display string; e.g. modifierKeys [Control, Shift] with hotKey S and
        /// alternative F2 without modifiers gives "Control+Shift+S, F2". A key set to KeyCode.None
        /// adds nothing, and its modifiers are skipped.
        /// </summary>
        public string GetHotKeysString()
        {
            string str = string.Empty;
            if (this.hotKey != KeyCode.None)
            {
                foreach (EventModifiers mode in modifierKeys)
                {
                    str += mode.ToString() + "+";
                }

                str += hotKey.ToString();
            }

            if (this.alternativelyHotKey != KeyCode.None)
            {
                if (!string.IsNullOrEmpty(str))
                    str += ", ";
                foreach (EventModifiers mode in alternativelyModifierKeys)
                {
                    str += mode.ToString() + "+";
                }

                str += alternativelyHotKey.ToString();
            }

            return str;
        }
        /// <summary>
        /// Empty arrays rather than null, so the foreach loops and Count calls that read them keep
        /// working.
        /// </summary>
        public void RemoveHotkeys()
        {
            this.hotKey = KeyCode.None;
            this.alternativelyHotKey = KeyCode.None;
            this.modifierKeys = new EventModifiers[0];
            this.alternativelyModifierKeys = new EventModifiers[0];
        }
        /// <summary>
        /// Matches the pressed modifiers against each hotkey's configured set. FunctionKey is
        /// removed from the pressed set and Command from the configured sets before comparing, and
        /// each set must pair with its own key: the alternative key with the primary modifiers does
        /// not match.
        /// </summary>
        bool ModifierActive(EventModifiers activeModifiers, KeyCode keyCode)
        {
            if(activeModifiers.Has(EventModifiers.FunctionKey))
                activeModifiers = activeModifiers.Remove(EventModifiers.FunctionKey);

            var tmp1 = this.modifierKeys;
            var tmp2 = this.alternativelyModifierKeys;
            // An empty list becomes one default element, EventModifiers.None, because
            // GenerateKeyFromList reads mods[0].
            if (this.modifierKeys.Count() == 0)
            {
                tmp1 = new EventModifiers[1];
            }
            if (this.alternativelyModifierKeys.Count() == 0)
            {
                tmp2 = new EventModifiers[1];
            }

            EventModifiers primary = GenerateKeyFromList(tmp1);
            EventModifiers secondary = GenerateKeyFromList(tmp2);
            if (primary.Has(EventModifiers.Command))
                primary = primary.Remove(EventModifiers.Command);
            if (secondary.Has(EventModifiers.Command))
                secondary = secondary.Remove(EventModifiers.Command);
            
            if ((primary.Is(activeModifiers) && this.hotKey == iGUIElement.e.keyCode) ||
                (secondary.Is(activeModifiers) && this.alternativelyHotKey == iGUIElement.e.keyCode))
                return true;

            return false;
        }
        /// <summary>
        /// ORs all flags and needs at least one element; e.g. [Control, Alt] gives Control | Alt.
        /// </summary>
        EventModifiers GenerateKeyFromList(EventModifiers[] mods)
        {
            EventModifiers key = mods[0];
            if (mods.Count() > 1)
            {
                for (int i = 1; i < mods.Count(); i++)
                {
                    var key1 = mods[i];
                    key = key | key1;
                }
            }

            return key;
        }
        #region IInteractable
        /// <summary>
        /// Inverse view of Passive; Blocked plays no part here.
        /// </summary>
        public virtual bool Interactable
        {
            get
            {
                return !Passive;
            }
            set
            {
                Passive = !value;
            }
        }
        /// <summary>
        /// The setter notifies changeAccessibilityCallback(Active) as follows: setting true always
        /// notifies with false, even when Blocked had already made the area inactive; setting false
        /// notifies with true only when not Blocked.
        /// </summary>
        public virtual bool Passive
        {
            private get
            {
                return _passive;
            }
            set
            {
                if (_passive == value)
                    return;
                _passive = value;
                if (Active == !value && changeAccessibilityCallback != null)
                    changeAccessibilityCallback(Active);
            }
        }
        /// <summary>
        /// Same rule as Passive: setting true always notifies with false; setting false notifies
        /// with true only when not Passive.
        /// </summary>
        public virtual bool Blocked
        {
            private get
            {
                return _blocked;
            }
            set
            {
                if (_blocked == value)
                    return;
                _blocked = value;
                if (Active == !value && changeAccessibilityCallback != null)
                    changeAccessibilityCallback(Active);
            }
        }
        /// <summary>
        /// Drives the customDraw filter, the EventDispatcher checks and the Blocked state pushed to
        /// child Areas.
        /// </summary>
        public virtual bool Active
        {
            get
            {
                return !Passive && !Blocked;
            }
        }
        #endregion
        /// <summary>
        /// Event handling runs before the children draw; the group opened here is closed in
        /// afterDrawItems, so both must test the same clipChildren flag.
        /// </summary>
        protected override void beforeDrawItems()
        {
            customDraw();
            if (clipChildren)
            {
                GUI.BeginGroup(rect);
            }
        }
        protected override void afterDrawItems()
        {
            if (clipChildren)
            {
                GUI.EndGroup();
            }
        }
        public event System.Action OnRectWillRefresh;
        public event System.Action OnRectDidRefresh;
        /// <summary>
        /// Recomputes this rect, then refetches and reinitialises the items, bracketed by
        /// OnRectWillRefresh and OnRectDidRefresh; AutoMarginController listens to the latter.
        /// </summary>
        [ContextMenu("RefreshRect")]
        public override void refreshRect()
        {
            if (OnRectWillRefresh != null)
                OnRectWillRefresh();

            refreshRectSelf();
            fetchItems(ignoreDisabledElements);
            beforeInitItems();
            initItems();
            afterInit();
            afterInitItems();
            afterInit();

            if (OnRectDidRefresh != null)
                OnRectDidRefresh();
        }
        /// <summary>
        /// Updates only this element's rect, center and their dpi-scaled copies, using scale 1
        /// without a root. For non-static rects the scaled center is taken relative to a container
        /// rect shifted by the element's XY offset divided by dpiScale.
        /// </summary>
        public void refreshRectSelf()
        {
            rect = generateRect(this.containerRect, this.positionAndSize);
            m_center = iGUIElement.getRectCenter(this.rect);
            float scale = this.root != null ? this.root.dpiScale : 1f;

            scaledRect = iGUIUtil.scaleRect(this.rect, Vector2.zero, scale);
            scaledCenter = iGUIUtil.scalePoint(this.m_center, Vector2.zero, scale);

            if (!this.isRectStatic)
            {
                Vector2 xydiff = iGUIUtil.scalePoint(this.getXYDiff(false), Vector2.zero, scale);
                Rect rect = base.root.containerRect;
                rect.x = -(xydiff.x) / this.root.dpiScale;
                rect.y = -(xydiff.y) / this.root.dpiScale;
                this.scaledCenter = iGUIUtil.scalePoint(this.m_center, iGUIElement.getRectCenter(rect), scale);
            }
        }

        [HideInInspector]
        public event System.Action clickCallback;
        /// <summary>
        /// Invokes only clickCallback, without the double-click and modifier routing of
        /// ProcessClick.
        /// </summary>
        public void FireOnClick()
        {
            if (clickCallback != null)
                clickCallback();
        }
        /// <summary>
        /// Drops every clickCallback subscriber; the other click events keep theirs.
        /// </summary>
        public void RemoveClickListeners()
        {
            clickCallback = null;
        }
        
        [HideInInspector]
        public event System.Action<EventWrapper> clickCallbackWithDetails;
        public void FireOnClickWithDetails(EventWrapper e)
        {
            if (clickCallbackWithDetails != null)
            {
                clickCallbackWithDetails(e);
            }
        }
        
        [HideInInspector]
        public event System.Action doubleClickCallback;
        public void FireOnDoubleClick()
        {
            if (doubleClickCallback != null)
                doubleClickCallback();
        }
        /// <summary>
        /// Without any of these, KeyDown hotkeys are ignored and mouse presses are queued only when
        /// isModal is set; ComboBox subscribes empty handlers to turn this on.
        /// </summary>
        protected bool IsClicksHandlerPresent
        {
            get
            {
                return clickCallback != null || doubleClickCallback != null || clickCallbackWithDetails != null;
            }
        }

        [HideInInspector]
        public event System.Action OnExternalClick;
        /// <summary>
        /// Raised for presses outside rect from both the MouseDown and the Ignore branch of
        /// EventDispatcher.
        /// </summary>
        protected void FireOnExternalClick()
        {
            if (OnExternalClick != null)
                OnExternalClick();
        }

        [HideInInspector]
        public event System.Action<bool> changeAccessibilityCallback;

        [HideInInspector]
        public event System.Action onHot;

        [HideInInspector]
        public event System.Action onMouseUp;

        /// <summary>
        /// A touch release more than 30 px from the press counts as a swipe, e.g. press (10,10) and
        /// release (50,10) is 40 px. It also resets the stored press point, so it works once per
        /// click.
        /// </summary>
        bool IsGestureSwipePresent(Event currentEvent)
        {
            float distance = Vector2.Distance(this.downEventMousePosition, currentEvent.mousePosition);
            this.downEventMousePosition = Vector2.zero;
            return distance > 30f;
        }
        /// <summary>
        /// Mouse and Win7 touch use timing: last click at 5.0 s and this one at 5.2 s gives 0.2
        /// &lt; 0.3, a double click. Other touch input needs a tapCount of 2 and gives false when
        /// no touch can be read.
        /// </summary>
        bool IsDoubleClick(float lastClickTime)
        {
            if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
                return (Time.realtimeSinceStartup - lastClickTime) < clickBetweenTime;

            TouchInput.Touch touch;
            if (!iGUIHelper.Touch(out touch))
                return false;
            return touch.tapCount == 2;
        }


        /// <summary>
        /// Uses the absolute rect and the ui3 screen mouse position, not the event's local
        /// position; false when there is no container.
        /// </summary>
        public virtual bool IsMouseOver
        {
            get
            {
                if (container == null)
                    return false;
                return this.getAbsoluteRect().Contains(UnityHelpers.ui3ScreenMousePosition);
            }
        }
        
        /// <summary>
        /// Filters the current event for this area and hands matches to HotkeysController or
        /// LayoutManager; hotkeys come back through HotKeyWrapper.Invoke into ProcessEvent.
        /// </summary>
        protected virtual void EventDispatcher(EventType eventTypeForControl, Event currentEvent)
        {
            Vector2 point = currentEvent.mousePosition;
            bool containsMouse = rect.Contains(point);

            switch (eventTypeForControl)
            {
                case EventType.KeyDown:
                    {
                        // Hotkeys need a real key, at least one click handler and an active area.
                        if (currentEvent.keyCode == KeyCode.None || !IsClicksHandlerPresent || !Active)
                            break;

                        // Skipped while any input field has focus, so typing there does not
                        // trigger hotkeys.
                        if (((hotKey == currentEvent.keyCode) || (alternativelyHotKey == currentEvent.keyCode)) &&
                            !UIHelper.IsSomeInputFieldFocused &&
                            ModifierActive(currentEvent.modifiers, currentEvent.keyCode))
                        {
                            var h = new HotKeyWrapper(this, currentEvent.keyCode);
                            HotkeysController.Instance.QueueAction(h, new EventWrapper(currentEvent));
                            return;
                        }
                    }
                    break;
                case EventType.MouseDown:
                    // Cleared on every press before the Active check, so a click processed by one
                    // area blocks mouse-up clicks in others only until the next press.
                    WasClickProcessed = false;
                    if (!Active)
                        break;
                    if (ignoreMouseOver)
                        break;

                    // Active areas report external clicks even with no click handlers.
                    if (!containsMouse)
                    {
                        FireOnExternalClick();
                    }

                    if (!this.IsClicksHandlerPresent && !this.isModal)
                        break;

                    // Recorded for presses outside too, overwriting any earlier value.
                    this.elementPositionOnMouseDown = this.getAbsoluteRect().position;

                    if (!containsMouse)
                    {
                        break;
                    }

                    this.downEventMousePosition = point;
                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                    return;
                case EventType.MouseUp:
                    if (!Active)
                        break;

                    if (ignoreMouseOver)
                        break;

                    bool isHotControl = this.Id == Singleton<FocusManager>.Instance.HotControl;

                    if (onMouseUp != null)
                    {
                        if (isHotControl || containsMouse)
                            onMouseUp();
                    }

                    // Releasing outside drops this area's hot state, so no click follows.
                    if (this.Id == Singleton<FocusManager>.Instance.HotControl && !containsMouse)
                        FocusManager.Instance.HotControl = 0;

                    if (!containsMouse)
                    {
                        this.downEventMousePosition = Vector2.zero;
                        break;
                    }

                    // Skips when the click already fired on mouse down, or when some Area
                    // processed a click since the last press.
                    if (this.ProccessCkickOnMouseDown || WasClickProcessed)
                        break;
                    // The press must also have started inside rect; dragging in from outside gives
                    // no click.
                    if (!rect.Contains(this.downEventMousePosition))
                        break;
                    if (!this.IsClicksHandlerPresent && !isModal)
                        break;

                    LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                    return;
                // Ignore arrives when another control owns the event; a raw MouseDown outside rect
                // still counts as an external click.
                case EventType.Ignore:
                    if (Active && !ignoreMouseOver && currentEvent.rawType == EventType.MouseDown)
                        if (!containsMouse)
                            FireOnExternalClick();
                    break;
                case EventType.MouseDrag:
                    break;
                case EventType.MouseMove:
                    break;
            }
        }
        public virtual void ProcessEvent(EventWrapper current)
        {
            EventType eventType = current.Type;
            switch (eventType)
            {
                case EventType.KeyDown:
                    ProcessKeyDown(current);
                    break;
                case EventType.MouseDown:
                    // Marks this area as hot so the mouse-up checks in EventDispatcher treat it as
                    // the pressed control.
                    FocusManager.Instance.HotControl = this.Id;
                    if (ProccessCkickOnMouseDown)
                    {
                        ProcessClick(current);
                        break;
                    }
                    // onHot fires only when the click is deferred to mouse up.
                    if (onHot != null)
                        onHot();
                    break;
                case EventType.MouseUp:

                    var elementPositionOnMouseUp = this.getAbsoluteRect().position;

                    // A click counts only if the element's absolute position is unchanged since
                    // the press.
                    if ((Mathf.Approximately(this.elementPositionOnMouseDown.x, elementPositionOnMouseUp.x)) &&
                        (Mathf.Approximately(this.elementPositionOnMouseDown.y, elementPositionOnMouseUp.y)))
                    {
                        ProcessClick(current);
                    }
                    break;
                case EventType.MouseDrag:
                    break;
                case EventType.Ignore:
                    break;
            }
        }
        /// <summary>
        /// A hotkey acts as one click: clickCallback wins, the detailed callback runs only without
        /// it, and doubleClickCallback is never used. Setting lastClickTime makes a mouse click
        /// within 0.3 s afterwards count as a double click.
        /// </summary>
        protected virtual bool ProcessKeyDown(EventWrapper currentEvent)
        {
            this.lastClickTime = Time.realtimeSinceStartup;
            if (clickCallback != null)
            {
                clickCallback();
            }
            else if (clickCallbackWithDetails != null)
            {
                clickCallbackWithDetails(currentEvent);
            }
            return true;

        }

        /// <summary>
        /// Set by any ProcessClick and cleared by each MouseDown dispatch.
        /// </summary>
        static bool WasClickProcessed = false;

        /// <summary>
        /// Only Control, Command, Shift and Alt count; CapsLock alone still routes as a plain
        /// click.
        /// </summary>
        static bool AreModifiersPresent(EventModifiers activeModifiers)
        {
            return activeModifiers.Has(EventModifiers.Control) || activeModifiers.Has(EventModifiers.Command) || activeModifiers.Has(EventModifiers.Shift) || activeModifiers.Has(EventModifiers.Alt);
        }

        /// <summary>
        /// Routes a click to one callback: double click first, else the detailed callback when a
        /// modifier is held, else clickCallback. A touch swipe returns false with no callback.
        /// </summary>
        protected virtual bool ProcessClick(EventWrapper currentEvent)
        {
            WasClickProcessed = true;
            if (TouchInput.touchCount > 0 && this.IsGestureSwipePresent(currentEvent.Raw))
            {
                return false;
            }

            var isDoubleClick = this.IsDoubleClick(lastClickTime);
            // Resetting to 0 after a double click stops a third quick click from pairing again:
            // mouse clicks at 1.0, 1.2 and 1.35 s give single, double, single.
            this.lastClickTime = isDoubleClick ? 0f : Time.realtimeSinceStartup;

            if (isDoubleClick)
            {
                if (doubleClickCallback != null)
                    doubleClickCallback();
            }
            else if (AreModifiersPresent(currentEvent.Modifiers))
            {
                // With a modifier held, clickCallback is not called even when no detailed handler
                // exists.
                if (clickCallbackWithDetails != null)
                    clickCallbackWithDetails(currentEvent);
            }
            else
            {
                if (clickCallback != null)
                    clickCallback();

            }

            return true;
        }

        partial class HotKeyWrapper : IHotKeyAction
        {
            private readonly Area holder;
            public KeyCode keyDown { get; private set; }

            public HotKeyWrapper(Area holder, KeyCode keyDown)
            {
                this.holder = holder;
                this.keyDown = keyDown;
            }
            /// <summary>
            /// Replays the queued KeyDown through the owner's ProcessEvent, which routes it to
            /// ProcessKeyDown.
            /// </summary>
            public void Invoke(EventWrapper e)
            {
                this.holder.ProcessEvent(e);
            }
            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", this.holder.FullName, this.Priority);
            }
        }
    }
}
