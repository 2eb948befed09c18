/*
 * Copies the platform tooltip delay into the iGUI root at start.
 */
using UnityEngine;
using iGUI;

public class ToolTipDelayer : MonoBehaviour
{
    void Start()
    {
        iGUIRoot.instance.tooltipAppearTime = aux.PlatformHelper.TooltipDelay;
    }
}
