/*
 * Pairs a marker component with its list of raw markup data. The constructor logs an error on a
 * null argument but still stores both values, and only the constructor can set them.
 */
using markup;
using System.Collections.Generic;
using UnityEngine;

public struct IssueAndMarkups
{
    public MarkerComponent marker { get; private set; }
    public List<IRawData> rawMarkups { get; private set; }

    public IssueAndMarkups(MarkerComponent marker, List<IRawData> rawMarkups)
    {
        if (marker == null || rawMarkups == null)
        {
            Debug.LogError("marker == null || rawMarkups == null not supported");
        }

        this.marker = marker;
        this.rawMarkups = rawMarkups;
    }
}
