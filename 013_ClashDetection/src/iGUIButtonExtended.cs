// New in the build: written from its callers (iGUIToggleButtonExtented, TrackingViewRecorderImpl2, TextureAnimation,
// the drop-down list items).
using UnityEngine;
using iGUI;

/// <summary>
/// An iGUI button drawn from a ButtonStyle: the style's textures and text colours for normal, hover
/// and active go into the button's GUIStyle, or the passive ones while it is Passive. A passive or
/// blocked button takes no clicks; a blocked one keeps its look.
/// </summary>
public class iGUIButtonExtended : iGUIButton
{
    public ButtonStyle styleData = new ButtonStyle();

    bool blocked;

    protected virtual void Awake()
    {
        UpdateStyle();
    }

    public bool Passive
    {
        get { return passive; }
        set
        {
            if (passive == value)
                return;
            passive = value;
            UpdateStyle();
        }
    }

    public bool Blocked
    {
        get { return blocked; }
        set { blocked = value; }
    }

    /// <summary>
    /// Applies styleData again, after its textures were changed in place.
    /// </summary>
    public void refreshStyle()
    {
        UpdateStyle();
    }

    protected virtual void UpdateStyle()
    {
        UpdateStyle(styleData);
    }

    protected void UpdateStyle(ButtonStyle data)
    {
        if (data == null || style == null)
            return;
        style.normal.background = passive ? data.passiveBackground : data.normalBackground;
        style.normal.textColor = passive ? data.passiveTextColor : data.normalTextColor;
        style.hover.background = passive ? data.passiveBackground : data.hoverBackground;
        style.hover.textColor = passive ? data.passiveTextColor : data.hoverTextColor;
        style.active.background = passive ? data.passiveBackground : data.activeBackground;
        style.active.textColor = passive ? data.passiveTextColor : data.activeTextColor;
    }

    protected override void customDraw()
    {
        if (blocked)
        {
            if (e != null && e.type == EventType.Repaint)
                GUI.Label(rect, label, style);
            return;
        }
        base.customDraw();
    }
}
