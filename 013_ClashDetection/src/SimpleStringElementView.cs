/*
 * Filter row that shows a plain string as both title and tooltip.
 */
using UnityEngine;

public class SimpleStringElementView : BaseElementView<string>
{
    public override void RefreshFromData(string value)
    {
        toggle.Title = value;
        toggle.Tooltip = value;
    }
}
