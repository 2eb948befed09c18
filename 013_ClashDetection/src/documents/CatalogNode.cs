/*
 * Keeps an ordered tree of catalog nodes whose position among siblings is persisted through a
 * FakeCatalogNode kept at index 0 of the children list. AddChild and the FakeNode setter keep that
 * fake node first, and Compare sorts it first. Deleting a child also deletes its subtree and then
 * prunes any catalog left empty, walking upward, and returns every node removed. ReasignOrder
 * writes each child's list index as its order, storing a catalog's order on that catalog's fake
 * node, and then saves the affected documents.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using static ralveto.Project;
namespace documents
{
    public class CatalogNode : DocumentNode
    {
        private int _order;

        /// <summary>
        /// Null until the first child is added, so every reader checks for null first; index 0
        /// holds the fake node whenever one exists.
        /// </summary>
        protected List<DocumentNode> children;

        /// <summary>
        /// Returns the fake node only when it sits at index 0; a fake node at any other index is
        /// not found.
        /// </summary>
        public DocumentNode FakeNode
        {
            get
            {
                if (children == null || children.Count <= 0) return null;
                return children[0] as FakeCatalogNode;
            }
            // Replacing an existing fake node detaches it and removes its document before the new
            // node takes slot 0; with no existing fake node the new one is inserted in front.
            private set
            {
                FakeCatalogNode fake = FakeNode as FakeCatalogNode;
                if (fake == value) return;
                if (children == null) children = new List<DocumentNode>{value};
                else if (fake != null)
                {
                    fake.Parent = null;
                    if(fake.Document != null)fake.Document.Remove();
                    children[0] = value;
                }
                else children.Insert(0, value);
            }
        }

        /// <summary>
        /// Reads and writes go to the fake node when there is one, because that is where the order
        /// is persisted; _order is only a fallback and is not saved on its own.
        /// </summary>
        public override int Order 
        {
            get
            {
                if (FakeNode == null) return _order;
                return FakeNode.Order;
            }
            internal set
            {
                if (Order == value)return;
                int o = _order;
                _order = value;
                if (FakeNode != null) FakeNode.Order = value;
                else Debug.LogErrorFormat("_____________ fakeNode == null and order will not saved: {0} => {1}\nfor: {2} | {3}", o, _order, Title, Id);

            }
        }

        public CatalogNode(string title) : base(DocumentNodeTypeEnum.Catalog)
        {
            Title = title;
        }

        protected CatalogNode(DocumentNodeTypeEnum type): base(type)
        {
        }

        public override int ChildrenCount
        {
            get
            {
                if (children == null) return 0;
                return children.Count;
            }
        }

        public override INode GetChild(int index)
        {
            if (children == null || index < 0 || index >= children.Count) return null;
            return children[index];
        }

        public override int IndexOf(INode child)
        {
            if (children == null || child == null) return -1;
            return children.FindIndex(el => el == child);
        }

        /// <summary>
        /// Adding a child that is already present does nothing, not even moving it. For example,
        /// with [fake, a, b], AddChild(c, 0) gives [fake, c, a, b], because index 0 is moved to 1
        /// to keep the fake node first; AddChild(c, 5) or the default -1 appends.
        /// </summary>
        public virtual void AddChild(DocumentNode child, int index = -1)
        {
            if (children == null) children = new List<DocumentNode> {child};
            else
            {
                if (children.Contains(child)) return;
                if (child.NodeType == DocumentNodeTypeEnum.FakeCatalog) FakeNode = child;
                else if (index != -1 && children.Count > index) children.Insert(index == 0 && FakeNode != null ? 1 : index, child);
                else children.Add(child);
            }
            child.Parent = this;
        }

        /// <summary>
        /// Only detaches the child; unlike DeleteChild it does not remove descendants or prune
        /// empty ancestors.
        /// </summary>
        public virtual void RemoveChild(DocumentNode child)
        {
            if (child.Parent == this) child.Parent = null;
            children.Remove(child);
        }

        /// <summary>
        /// Returns the child, all of its descendants and any ancestors that became empty and were
        /// pruned, so the caller can dispose of all of them.
        /// </summary>
        public virtual List<DocumentNode> DeleteChild(int index)
        {
            DocumentNode child = children[index];
            // The parent link is cleared first so that when the child's own subtree empties, its
            // OptimizeTree finds no parent and does not call back into this node.
            if (child.Parent == this) child.Parent = null;
            children.RemoveAt(index);

            var result = new List<DocumentNode>{child};

            if (child == FakeNode) FakeNode = null;
            else if (child is CatalogNode)
            {
                CatalogNode childCatalog = child as CatalogNode;
                // Runs from the last index down so that each removal leaves the indices still to
                // be visited unchanged.
                for (int i = childCatalog.ChildrenCount - 1; i >= 0; i--)
                {
                    result.AddRange(childCatalog.DeleteChild(i));
                }
            }
            // If this deletion leaves the node with no children, it removes itself from its
            // parent, and this can repeat further up the tree.
            List<DocumentNode> tmp = OptimizeTree();
            if(tmp != null)result.AddRange(tmp);
            return result;
        }

        public virtual List<DocumentNode> DeleteChild(DocumentNode child)
        {
            if (child.Parent == this) child.Parent = null;
            children.Remove(child);

            var result = new List<DocumentNode> { child };

            if (child is CatalogNode)
            {
                CatalogNode childCatalog = child as CatalogNode;
                for (int i = childCatalog.ChildrenCount - 1; i >= 0; i--)
                {
                    result.AddRange(childCatalog.DeleteChild(i));
                }
            }

            List<DocumentNode> tmp = OptimizeTree();
            if(tmp != null)result.AddRange(tmp);

            return result;
        }

        /// <summary>
        /// Returns null when nothing is pruned, when the node still has children, or when its
        /// parent is not a catalog, so the root is never removed this way.
        /// </summary>
        public List<DocumentNode> OptimizeTree()
        {
            if (ChildrenCount != 0) return null;
            CatalogNode parent = Parent as CatalogNode;
            if (parent == null) return null;
            return parent.DeleteChild(this);
        }

        /// <summary>
        /// Only documents whose SaveChanges succeeds are listed in the log message; nodes without a
        /// document are skipped silently.
        /// </summary>
        public void ReasignOrder(Func<CatalogNode, DocumentNode> fakeCatalogBuilder)
        {
            List<DocumentNode> changedFolders = new List<DocumentNode>();
            ReasignOrder(changedFolders, fakeCatalogBuilder);
            string message = string.Empty;
            foreach (DocumentNode node in changedFolders)
            {
                if (node.Document == null) continue;
                if (node.Document.SaveChanges())
                {
                    message = string.IsNullOrEmpty(message)
                    ? "was reassigned:\n" + node.Title
                    : message  + "\n" + node.Title;
                }
                else Debug.LogErrorFormat("can't save changes in DB for viewpoint: {0})", node.Id);
            }
            if(!string.IsNullOrEmpty(message)) Debug.Log(message);
        }

        /// <summary>
        /// Covers direct children only, not deeper levels. The index counts the fake node, so with
        /// [fake, a, b], a gets order 1 and b gets order 2.
        /// </summary>
        private void ReasignOrder(IList<DocumentNode> changedNodes, Func<CatalogNode, DocumentNode> fakeCatalogBuilder)
        {
            if(children == null)return;
            for (int i = 0; i < children.Count; i++)
            {
                var node = children[i];
                if(node.Order == i || node.NodeType == DocumentNodeTypeEnum.FakeCatalog)continue;
                if (node.NodeType == DocumentNodeTypeEnum.Catalog)
                {
                    CatalogNode cNode = node as CatalogNode;
                    // A catalog stores its order on its fake node, so the builder is called to
                    // attach one when it is missing; if there is still none afterwards, the child
                    // is logged and left unchanged.
                    if (cNode.FakeNode == null && fakeCatalogBuilder != null) fakeCatalogBuilder(cNode);
                    node = cNode.FakeNode;
                    if (node == null)
                    {
                        Debug.LogErrorFormat("can't create fake folder for: {0}", cNode.Id);
                        continue;
                    }
                }
                node.Order = i;
                changedNodes.Add(node);
            }
        }

        public void ReorderChildrenContainer()
        {
            // List.Sort is unstable, but ties in order fall back to the title, so only nodes with
            // equal order and equal title can swap.
            children.Sort(Compare);
        }

        private int Compare(DocumentNode x, DocumentNode y)
        {
            // Fake nodes always sort first, which keeps one at index 0. Others sort by ascending
            // order and then by title, so orders 2 "b", 1 "z" and 2 "a" give z, a, b.
            if(x is FakeCatalogNode) return -1;
            if(y is FakeCatalogNode) return 1;

            int xOrder = x.Order;
            int yOrder = y.Order;
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            if(xOrder != yOrder)
                return (xOrder > yOrder) ? 1 : -1;
            return string.Compare(x.Title,  y.Title);
        }
    }
}
