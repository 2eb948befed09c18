/*
 * Turns mouse or hotkey input over a UI area into two events. OnClick fires when a press starts.
 * OnPressing then fires every frame while the press stays on the area for longer than 0.35
 * seconds. Nothing happens until SetPressActive(true) is called.
 */
using aux;
using System;
using UnityEngine;
using ui;

public class ContiniousButton : MonoBehaviour
{
    [SerializeField]
    private ui.common.Element area;
    [NonSerialized]
    public KeyCode hotkey;

    [NonSerialized]
    private DateTime lastMouseDown;
    [NonSerialized]
    private bool mousePressOnArea;

    [NonSerialized]
    private float clickDuration = 0.35f;

    [NonSerialized]
    private bool active;

    public void SetPressActive(bool active)
    {
        this.active = active;
    }

    public event Action OnClick;

    public event Action OnPressing;

    void Update() {
        if (!active)
            return;

        var mouseRaw = (Vector2)Input.mousePosition;
        var mouse = mouseRaw.AdoptScreenToUI();
        // Holding the hotkey counts as being over the area, so the hotkey works wherever the mouse
        // is.
        var mouseOverElement = IsMouseOver(mouse) || Input.GetKey(hotkey);

        // Leaving the area ends the press; coming back without a new press does not resume it.
        if (!mouseOverElement)
        {
            mousePressOnArea = false;
        }

        if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(hotkey))
        {
            if (mouseOverElement)
            {
                mousePressOnArea = true;
                lastMouseDown = DateTime.Now;

                if (OnClick != null)
                    OnClick();
            }
        }

        if (mousePressOnArea)
        {
            if (Input.GetMouseButton(0) || Input.GetKey(hotkey))
            {
                if (mouseOverElement)
                {
                    if (((DateTime.Now - lastMouseDown).TotalSeconds > clickDuration))
                    {
                        if (OnPressing != null)
                            OnPressing();
                    }
                }
            }
        }
    }

    bool IsMouseOver(Vector2 mouse) {
        mouse = Screen2Gui(mouse);
        return area.IsVisible() ? area.getAbsoluteRectNonScaled().Contains(mouse) : false;
    }

    /// <summary>
    /// Flips y so the point matches the top-down GUI rect used in the hit test.
    /// </summary>
    Vector2 Screen2Gui(Vector3 mousePos)
    {
        mousePos.y = UnityHelpers.ui3ScreenHeight - mousePos.y;
        return mousePos;
    }
}
