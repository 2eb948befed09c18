/*
 * Sheet filter row that uses the data's caption as its title and its separate tooltip as the
 * tooltip.
 */
using issue.filter;
using UnityEngine;

public class SheetElementView : BaseElementView<SheetData>
{
    public override void RefreshFromData(SheetData value)
    {
        toggle.Title = value.caption;
        toggle.Tooltip = value.tooltip;
    }
}
