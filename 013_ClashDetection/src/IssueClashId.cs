// New in the build: written from its callers (the 2D issue pins and clusters key an issue, or one
// clash of an issue, by it).
using System;

/// <summary>
/// An issue's scene component, with one of its clashes or none; equal when both are the same.
/// </summary>
public struct IssueClashId : IEquatable<IssueClashId>
{
    public readonly MarkerComponent comp;
    public readonly ClashPair? clashId;

    public IssueClashId(MarkerComponent comp, ClashPair? clashId)
    {
        this.comp = comp;
        this.clashId = clashId;
    }

    public bool Equals(IssueClashId other) => ReferenceEquals(comp, other.comp) && Nullable.Equals(clashId, other.clashId);

    public override bool Equals(object obj) => obj is IssueClashId other && Equals(other);

    public override int GetHashCode() => (comp == null ? 0 : comp.GetHashCode()) * 397 ^ clashId.GetHashCode();

    public static bool operator ==(IssueClashId a, IssueClashId b) => a.Equals(b);

    public static bool operator !=(IssueClashId a, IssueClashId b) => !a.Equals(b);
}
