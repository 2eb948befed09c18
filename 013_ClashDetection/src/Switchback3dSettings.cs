/*
 * Mutable bag of box and selection options that SwitchbackHelper fills, keeps current and passes
 * to switchback calls.
 */
using UnityEngine;

public class Switchback3dSettings
{
    public float BoxSide { get; set; }
    public bool UseNeighboringLevelsHeight { get; set; }
    public bool IncludeAllSelectedObjectsForIssues { get; set; }

    public float MarginAroundSelection { get; set; }
    public int SelectionLimit { get; set; }
}
