using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

/// <summary>
/// The pointer and keyboard state that many places ask about: modifiers, the keys held this frame,
/// whether the pointer is a finger, a stylus or the mouse, and whether there was mouse activity.
/// The per-frame state is gathered by the one scene object that Initialize creates.
/// </summary>
public sealed class InputHelper : MonoBehaviour
{
    public static InputHelper Instance => Singleton<InputHelper>.Instance;

    /// <summary>
    /// A finger hides the point it touches: positions picked by a finger are moved up by this
    /// many pixels so that the user sees where they point.
    /// </summary>
    public static readonly Vector2 fingerOffsetV2 = new Vector2(0f, 50f);

    static readonly KeyCode[] allKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Distinct()
        .Where(k => k != KeyCode.None && k <= KeyCode.Mouse6).ToArray();

    static readonly List<KeyCode> frameKeys = new List<KeyCode>();
    static bool mouseActivity;
    static bool clickActivity;
    static Vector3 lastMousePosition;

    /// <summary>
    /// Raised when Caps Lock is pressed, which switches its state.
    /// </summary>
    public event Action OnCapscLockStateWasChanged;

    public bool IsCapsLockOn { get; private set; }

    /// <summary>
    /// The modifiers held now, either side.
    /// </summary>
    public EventModifiers KeyboardModifiers
    {
        get
        {
            var result = EventModifiers.None;
            if (IsAnyShiftPressed) result |= EventModifiers.Shift;
            if (IsAnyControlPressed) result |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) result |= EventModifiers.Alt;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) result |= EventModifiers.Command;
            if (IsCapsLockOn) result |= EventModifiers.CapsLock;
            return result;
        }
    }

    public static void Initialize()
    {
        if (!Singleton<InputHelper>.IsInstantiated() && UnityEngine.Object.FindObjectOfType<InputHelper>() == null)
        {
            new GameObject("InputHelper").AddComponent<InputHelper>();
        }
    }

    public static bool IsAnyShiftPressed => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    public static bool IsAnyControlPressed => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    public static bool IsCurrentFingerTouch => Input.touchCount > 0 && Input.touches[0].type == TouchType.Direct;

    public static bool IsCurrentStylusTouch => Input.touchCount > 0 && Input.touches[0].type == TouchType.Stylus;

    public static bool IsApplicationActive => Application.isFocused;

    public static bool IsMouseOutsideWindow
    {
        get
        {
            var mouse = Input.mousePosition;
            return mouse.x < 0 || mouse.y < 0 || mouse.x >= Screen.width || mouse.y >= Screen.height;
        }
    }

    /// <summary>
    /// The keys held in this frame (mouse buttons included).
    /// </summary>
    public static IReadOnlyList<KeyCode> FrameKeys => frameKeys;

    /// <summary>
    /// The mouse moved, or a mouse button went down, was held or went up, in this frame.
    /// </summary>
    public static bool DoesMouseActivityPresent => mouseActivity;

    /// <summary>
    /// A mouse button went down, was held or went up in this frame.
    /// </summary>
    public static bool DoesAnyClickActivityPresent => clickActivity;

    void Update()
    {
        frameKeys.Clear();
        foreach (var key in allKeys)
        {
            if (Input.GetKey(key))
            {
                frameKeys.Add(key);
            }
        }

        clickActivity = false;
        for (int button = 0; button < 3; button++)
        {
            clickActivity |= Input.GetMouseButtonDown(button) || Input.GetMouseButton(button) || Input.GetMouseButtonUp(button);
        }
        var mouse = Input.mousePosition;
        mouseActivity = clickActivity || mouse != lastMousePosition || Input.mouseScrollDelta != Vector2.zero;
        lastMousePosition = mouse;

        if (Input.GetKeyDown(KeyCode.CapsLock))
        {
            IsCapsLockOn = !IsCapsLockOn;
            OnCapscLockStateWasChanged?.Invoke();
        }
    }
}
