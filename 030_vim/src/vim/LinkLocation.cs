/*
 * Describes where a linked item sits in a node hierarchy, alongside its model base points and
 * coordinate system. The hierarchy is held either in the single root property or in the roots
 * list. The traverseNodes overloads walk only the roots list, handing each entry to its
 * traverseChilds method. They stop at the first entry whose traversal reports false.
 */
namespace vim
{
  using scm=ralveto.scene;
  using cdb=ralveto.db;
  using pd=SilentOrbit.ProtocolBuffers;

  public partial class LinkLocation
  {
    #region LinkLocation.cs private and public part

		/// <summary>
		/// The getter creates this list lazily, so reading roots yields an empty list rather than
		/// null, even after null has been assigned.
		/// </summary>
		private System.Collections.Generic.List<VimedTreeNode> _roots;

    [scm.Hidden]
    public ItemLocation item;

    public VimedTreeNode root { get; set; }
    public ModelBasePoints base_points { get; set; }
    public CoordinateSystem coordinate_system { get; set; }

    public override string ToString()
    {
      if (roots == null)
        return "null roots";

      if (roots.Count == 0)
        return "no roots";

      if (roots.Count == 1)
        return (roots[0] != null) ? $"source_id = {roots[0].source_id}" : "null root";

      // With three roots whose first has source_id 7, this returns "3 roots, 1st source_id = 7".
      return $"{roots.Count} roots, {((roots[0] != null) ? $"1st source_id = {roots[0].source_id}" : "null root")}";
    }

    #endregion


    #region LinkLocation.cs tree traversal methods

    [scm.Hidden]
    public bool HasHierarchy { get { return root != null || (roots.Count > 0 && roots[0] != null); } }

    public System.Collections.Generic.List<VimedTreeNode> roots
    {
      get
      {
        if (_roots == null)
          _roots = new System.Collections.Generic.List<VimedTreeNode>();

        return _roots;
      }
      set
      {
        _roots = value;
      }
    }

    public void traverseNodes(System.Action<VimedTreeNode> action, int max_depth = 99999)
    {
      // The action is wrapped in a function that always returns true, so this overload never asks
      // the traversal to stop early.
      this.traverseNodes((node) => { action(node); return true; }, max_depth, 0);
    }

    public bool traverseNodes(System.Func<VimedTreeNode, bool> action, int max_depth = 99999, int depth = 0, System.Func<VimedTreeNode, string> getLogNodeText = null)
    {
      if (roots == null)
        return false;

      // Roots are visited in list order, each starting at the given depth.
      foreach (VimedTreeNode root in roots)
        if (!root.traverseChilds((node) => { return action(node); }, max_depth, depth, getLogNodeText))
          return false;

      return true;
    }

    public bool traverseNodes(System.Func<VimedTreeNode, object, object> action, object parent, int max_depth = 99999, int depth = 0)
    {
      if (roots == null)
        return false;

      foreach (VimedTreeNode root in roots)
        if (!root.traverseChilds((node, par) => action(node, par), parent, max_depth, depth))
          return false;

      return true;
    }

    #endregion

  }
}
