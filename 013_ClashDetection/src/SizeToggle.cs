/*
 * Toggle whose data is an integer height; SetData stores it and applies it to both panels, and
 * GetData returns it.
 */
using UnityEngine;

public class SizeToggle : AdvancedToggle<int>
{
    [SerializeField] iGUI.iGUIPanel elementOn;
    [SerializeField] iGUI.iGUIPanel elementOff;

    int data;

    /// <summary>
    /// Both the on and off panels get the same height, so switching state does not change the size.
    /// </summary>
    public override void SetData(int h)
    {
        data = h;
        elementOn.setHeight(h);
        elementOff.setHeight(h);
    }

    public override int GetData()
    {
        return data;
    }
}
