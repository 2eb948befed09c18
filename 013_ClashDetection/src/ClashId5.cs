// New in the build: written from its callers (MarkersHelper.CreateClashIDs, ClashHelper.DetermineClashRedIds,
// GUIClashInfo, SwitchbackCads).
using System;

/// <summary>
/// One side (first or second object) of a clash item of an issue: the issue, whether its clashes are the
/// newer Evvirel ones (rclash) or the older ones (clash), and the source id of that object. Two ids are
/// equal when they name the same object of the same issue, whichever clash item they were taken from.
/// </summary>
public struct ClashId5 : IEquatable<ClashId5>
{
    public readonly vim.Marker marker;
    public readonly bool isEvvirelClash;
    public readonly string src;

    public ClashId5(vim.Marker marker, int index, bool isFirst)
    {
        this.marker = marker;
        isEvvirelClash = marker.rclash != null && marker.rclash.Items != null && marker.rclash.Items.Count > 0;
        if (isEvvirelClash)
        {
            var item = marker.rclash.Items[index];
            src = isFirst ? item.SrcA : item.SrcB;
        }
        else
        {
            var item = marker.clash.Items[index];
            src = isFirst ? item.Src0 : item.Src1;
        }
    }

    public bool Equals(ClashId5 other)
    {
        return ReferenceEquals(marker, other.marker) && isEvvirelClash == other.isEvvirelClash && string.Equals(src, other.src);
    }

    public override bool Equals(object obj) => obj is ClashId5 other && Equals(other);

    public override int GetHashCode() => (src?.GetHashCode() ?? 0) ^ (isEvvirelClash ? 1 : 0);

    public static bool operator ==(ClashId5 a, ClashId5 b) => a.Equals(b);
    public static bool operator !=(ClashId5 a, ClashId5 b) => !a.Equals(b);
}
