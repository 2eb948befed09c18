// New in the build: written from its callers (ScenesMerger and vimexp.Project).
using System;
using System.Collections.Generic;

namespace vim
{
    /// <summary>
    /// Depth-first walk of VimedTreeNode trees: OnNodeEnter for a node (its children are visited only when
    /// it returns true), then OnNodeLeave once the node is done, so enter and leave always pair up.
    /// </summary>
    public class VimedTreeNodeTraverser
    {
        readonly List<VimedTreeNode> roots;

        public event Func<VimedTreeNode, bool> OnNodeEnter;
        public event Action OnNodeLeave;

        public VimedTreeNodeTraverser(VimedTreeNode root)
        {
            roots = new List<VimedTreeNode> { root };
        }

        public VimedTreeNodeTraverser(List<VimedTreeNode> roots)
        {
            this.roots = roots ?? new List<VimedTreeNode>();
        }

        public void Traverse()
        {
            foreach (var root in roots)
                Visit(root);
        }

        void Visit(VimedTreeNode node)
        {
            if (node == null)
                return;
            bool descend = OnNodeEnter == null || OnNodeEnter(node);
            if (descend && node.childs != null)
            {
                foreach (var child in node.childs)
                    Visit(child);
            }
            OnNodeLeave?.Invoke();
        }
    }
}
