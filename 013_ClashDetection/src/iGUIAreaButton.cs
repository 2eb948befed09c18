/*
 * A custom iGUI element that acts as a button over an area and raises Click and DoubleClick. Each
 * raise goes through iGUI events, C# callbacks and inspector actions. customDraw handles IMGUI
 * mouse events. On mouse down it takes hot control in FocusManager. On mouse up it only counts a
 * click if the pointer is still inside and the element has not moved in between. ProcessClick then
 * tells single clicks from double clicks, by timing for the mouse and by tap count for touch. A
 * passive button ignores presses.
 */
using UnityEngine;
using ui.common;
using aux;
using iGUI;

public class iGUIAreaButton : iGUICustomElement
{
    static int hash = "iGUIAreaButton".GetHashCode();
    protected int id;

    #region events
    [System.NonSerialized]
    [HideInInspector]  public iGUIEventCallback onBecomePassiveCallback;
    [System.NonSerialized]
    [HideInInspector] public iGUIEventCallback onActivatedCallback;

    [System.NonSerialized]
    [HideInInspector] public iGUIEventCallback onHot;
    [System.NonSerialized]
    [HideInInspector] public iGUIEventCallback onMouseUp;
    #endregion
    
    protected virtual void Awake()
    {
        // The control id is taken again at the start of every customDraw, so the id from Awake is
        // replaced before it is used for events.
        id = GUIUtility.GetControlID(hash, FocusType.Passive);
    }

    #region properties
    [SerializeField]
      protected bool     _passive;

	public iGUIAction[] onClick;
      public iGUIAction[] onDoubleClick;

    [System.NonSerialized]
    [HideInInspector] public iGUIEventCallback clickCallback;
    [System.NonSerialized]
    [HideInInspector] public iGUIEventCallback doubleClickCallback;

    public GUIStyle style;
      public KeyCode  hotKey;

    #endregion
    
    #region public methods
    /// <summary>
    /// Raises onBecomePassiveCallback or onActivatedCallback only when the value really changes;
    /// assigning the same value raises nothing.
    /// </summary>
    public bool Passive
    {
        get { return _passive; }
        set
        {
            if (_passive == value) return;

            _passive = value;

            if(_passive)
            {
                if (onBecomePassiveCallback != null)
                    onBecomePassiveCallback(this);
            }
            else
            {
                if (onActivatedCallback != null)
                    onActivatedCallback(this);
            }
        }
    }

    #endregion
    #region Properties of   button
    /// <summary>
    /// Largest gap in seconds between two mouse clicks that still counts as a double click.
    /// </summary>
    private float clickBetweenTime = 0.3f;
    
    private float lastClickTime = 0f;

    bool Active => !_passive;
    #endregion

    #region private methods
    private bool IsMouseOver
    {
        get { return iGUIRoot.mouseOverElement == this; }
    }

    #endregion

    #region events subscribers
    /// <summary>
    /// Registers the inspector action lists for both events once iGUI has set up the element.
    /// </summary>
    protected override void afterInit() { 
        initActions(onClick);
        initActions(onDoubleClick);
    }

    public override System.Collections.Generic.List<string> getEventNames() {
          var ret = base.getEventNames();
        ret.Add ("Click");
        ret.Add ("DoubleClick");
          
        return eventNames;
    }
    #endregion

    #region iGUIElement implementation
    public override void onCreate() {
         base.onCreate();
        style = getCopyStyle("button");
    }

	  Vector2 lastClickRectPost = Vector2.zero;

    public bool ProccessCkickOnMouseDown = false;

    protected override void customDraw()
    {
        id = GUIUtility.GetControlID(hash, FocusType.Passive);
        var evt = e.GetTypeForControl(id);
        var mousePosition = e.mousePosition;
        bool doesCointainsMousePos = rect.Contains(mousePosition);

        switch (evt)
        {
            case EventType.MouseDown:
                {
                    // A press counts only when the button is active, mouse-over is not ignored and
                    // the pointer is inside the rect.
                    if (Active && !ignoreMouseOver && doesCointainsMousePos)
                    {
                        // In this mode the click fires on the press itself and hot control is
                        // released, so the next mouse up triggers nothing here.
                        if (ProccessCkickOnMouseDown)
                        {
                            Singleton<FocusManager>.Instance.HotControl = 0;
                            ProcessClick();
                        }
                        else
                        {
                            //remember rect position
                            lastClickRectPost = getAbsoluteRect().position;

                            Singleton<FocusManager>.Instance.HotControl = id;
                            if (onHot != null) onHot(this);
                        }
                    }
                }
                break;
            case EventType.MouseUp:
                {
                    // Only the control that took hot control on mouse down reacts to the release.
                    if (Singleton<FocusManager>.Instance.HotControl == id)
                    {
                        Singleton<FocusManager>.Instance.HotControl = 0;

                        if (Active && doesCointainsMousePos)
                        {
                            var currentAbsolutePos = getAbsoluteRect().position;
                            // Positions are compared with Mathf.Approximately. A release after the
                            // element moved, even one still inside the rect, gives no click.
                            bool doesRectWasntMove = Mathf.Approximately(lastClickRectPost.x, currentAbsolutePos.x) && Mathf.Approximately(lastClickRectPost.y, currentAbsolutePos.y);

                            if (doesRectWasntMove)
                            {
                                ProcessClick();
                            }
                        }
                        // Raised on every release of this button's press, whether or not a click
                        // was produced.
                        if (onMouseUp != null) onMouseUp(this);
                    }
                }
                break;
            case EventType.Repaint:
                {
                    style.Draw(rect, label, id);
                }
                break;
        }
    }

    private void ProcessClick()
    {
        // The mouse path is used when no touches are reported, or whenever Win7TouchInput exists.
        if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist)
	    {
            // mouse
            if (UnityEngine.Time.realtimeSinceStartup - lastClickTime <= clickBetweenTime)
            {
                // Moving the last click time far into the past stops a third quick click from
                // counting as another double. Clicks at 1.00 and 1.25 give a double, and a click
                // at 1.50 is single again. The first click of a double has already raised Click.
                lastClickTime = -10;
                executeEvent("DoubleClick");
                if (doubleClickCallback != null) doubleClickCallback(this);
                executeActions(onDoubleClick);
            }
            else
            {
                executeEvent("Click");
                if (clickCallback != null) clickCallback(this);
                executeActions(onClick);
                // The time is recorded after the handlers run, so time spent in them is not
                // counted toward the double click window.
                lastClickTime = UnityEngine.Time.realtimeSinceStartup;
            }
        }
        else
        {
            // touch
            TouchInput.Touch touch;
            // A touch with tap count 2 raises DoubleClick. The else branch also runs when no touch
            // can be read, which raises DoubleClick as well.
            if (iGUIHelper.Touch(out touch) && touch.tapCount != 2)
            {
                executeEvent("Click");
                if (clickCallback != null) clickCallback(this);
                executeActions(onClick);
            }
            else
            {
                executeEvent("DoubleClick");
                if (doubleClickCallback != null) doubleClickCallback(this);
                executeActions(onDoubleClick);
            }
        }
    }

    #endregion


}
