/// <summary>
/// Tree node contract: a parent link, a child count, indexed child access and child index lookup.
/// </summary>
public interface INode
{
    INode Parent { get; }
    int ChildrenCount { get; }
    INode GetChild(int index);
    int IndexOf(INode child);
}
