// New in the build: written from its callers (MarkersHelper.CreateClashIDs, Markers2, IssueSheetCache, the issue's
// clash list, ClashHelper, SwitchbackCads).
using System;

/// <summary>
/// A clash item of an issue: its index in the clash list and the ids of its two objects.
/// </summary>
public struct ClashPair : IEquatable<ClashPair>
{
    public readonly int index;
    public readonly ClashId5 id1;
    public readonly ClashId5 id2;

    public ClashPair(int index, ClashId5 id1, ClashId5 id2)
    {
        this.index = index;
        this.id1 = id1;
        this.id2 = id2;
    }

    /// <summary>The clashes are the newer Evvirel ones (rclash), not the older ones (clash).</summary>
    public bool isEvvirelClash => id1.isEvvirelClash;

    public bool Equals(ClashPair other) => index == other.index && id1 == other.id1 && id2 == other.id2;

    public override bool Equals(object obj) => obj is ClashPair other && Equals(other);

    public override int GetHashCode() => index * 397 ^ id1.GetHashCode() ^ id2.GetHashCode() * 17;
}
