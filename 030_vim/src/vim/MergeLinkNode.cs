// New in the build: written from its callers (ralveto/Cad.cs MergeDataVtnHierBuilder).
namespace vim
{
    /// <summary>
    /// Tree node built for CAD link merging (ralveto.Project.Cad fills its UserName from the name attribute).
    /// </summary>
    public class MergeLinkNode : VimedTreeNode
    {
    }
}
