/*
 * Rebuilds a parent/child tree from a flat list of search sets, gives every set a new GUID, and
 * writes the result back into the same list with each parent placed before its descendants. The
 * steps in RefreshAndSort run in a fixed order. The tree is built first from the existing
 * ParentGUID links. Then every root is re-parented under the given top-level GUID. Then GUIDs are
 * reassigned top-down, so each child's ParentGUID follows its parent's new GUID, and set-reference
 * conditions in every set's expression are rewritten to the new GUIDs.
 */
using System;
using System.Collections.Generic;
using vim;

namespace SSet
{
    using Marker = vim.Marker;
    /// <summary>
    /// Need for reBuild structure and refresh guids
    /// </summary>
    public class DaltaliaSetSorter
    {
        /// <summary>
        /// Wraps one set together with the nodes whose ParentGUID matched its GUID when the tree
        /// was built.
        /// </summary>
        private class Node
        {
            public MarkerSearchSet set;
            public List<Node> childs;

            public Node(MarkerSearchSet set)
            {
                this.set = set;
                childs = new List<Node>();
            }

            /// <summary>
            /// The parent must get its new GUID before its children are visited, because this
            /// copies the parent's current GUID into each direct child's ParentGUID; the pre-order
            /// walk in RefreshGUIDS keeps that order.
            /// </summary>
            public void RefreshGuid()
            {
                Marker.api.SearchSets.AssignNewGuid(set);
                foreach (Node c in childs)
                {
                    c.set.ParentGUID = set.GUID;
                }
            }
        }

        /// <summary>
        /// Holds every set after InitList. After BuildHierarchy it holds only the roots, with all
        /// other nodes reachable through childs.
        /// </summary>
        private List<Node> nodes;
        private Guid topLevelParent;

        public DaltaliaSetSorter()
        {
            nodes = new List<Node>();
        }

        /// <summary>
        /// Worked example: A has a parent that is not in the list, and B's parent is A. A's parent
        /// is reset to topLevelParent and B becomes A's child. A gets a new GUID A' and B's
        /// ParentGUID becomes A', then B gets B'. The list comes back as [A, B], holding the same
        /// set objects, now edited.
        /// </summary>
        public void RefreshAndSort(List<MarkerSearchSet> list, Guid topLevelParent)
        {
            nodes.Clear();
            this.topLevelParent = topLevelParent;

            InitList(list);
            BuildHierarchy();
            RefreshTopLevelParent();
            RefreshGUIDS();


            // The caller's list is refilled in pre-order, so a parent always comes before its
            // descendants.
            list.Clear();
            foreach (Node node in nodes)
            {
                foreach (Node child in GetEnumerationOfSelfAndChilds(node))
                {
                    list.Add(child.set);
                }
            }
        }

        /// <summary>
        /// This runs over roots only and overwrites their ParentGUID, including roots whose
        /// ParentGUID was Guid.Empty and which BuildHierarchy left untouched.
        /// </summary>
        private void RefreshTopLevelParent()
        {
            foreach(Node node in nodes)
            {
                node.set.ParentGUID = topLevelParent;
            }
        }

        private void RefreshGUIDS()
        {
            foreach (Node node in nodes)
            {
                foreach (Node child in GetEnumerationOfSelfAndChilds(node))
                {
                    // The old GUID is captured first because RefreshGuid overwrites set.GUID, and
                    // the old value is needed to find references to it.
                    Guid oldGUID = child.set.GUID;
                    child.RefreshGuid();
                    Guid newGUID = child.set.GUID;

                    RefreshLinksToSet(oldGUID, newGUID);
                }
            }
        }

        /// <summary>
        /// Walks every set in the forest once for each renamed set, so the work grows with the
        /// square of the set count. Only tokens whose set reference currently carries the old GUID
        /// are rewritten.
        /// </summary>
        private void RefreshLinksToSet(Guid oldGuild, Guid newGuid)
        {
            foreach (Node node in nodes)
            {
                foreach (Node child in GetEnumerationOfSelfAndChilds(node))
                {
                    var p = child.set.proto_set;
                    if (p != null && p.expression != null)
                    {
                        foreach (var token in p.expression)
                        {
                            if (token.condition != null && token.condition.set_cond != null && token.condition.set_cond.set_ref != null
                                && token.condition.set_cond.set_ref.GUID == oldGuild)
                            {
                                // The new GUID is stored in string form, and update_GUID is then
                                // called on the same reference.
                                token.condition.set_cond.set_ref.guid = newGuid.ToString();
                                token.condition.set_cond.set_ref.update_GUID();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A node whose parent is found anywhere in the forest, including among nodes already moved
        /// under another parent, is taken out of the root list and appended to that parent's
        /// childs. The search covers the whole forest, so a parent that appears later in the list
        /// is still found.
        /// </summary>
        private void BuildHierarchy()
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                Node current = nodes[i];

                Node parent = FindNode(current.set.ParentGUID);
                if (parent != null)
                {
                    nodes.RemoveAt(i);
                    // The index is stepped back so the element shifted into slot i by RemoveAt is
                    // not skipped.
                    --i;
                    parent.childs.Add(current);
                }
                else
                {
                    // An Empty ParentGUID is left as is, while a parent GUID that matches no set
                    // in the list is replaced with topLevelParent.
                    if (current.set.ParentGUID != Guid.Empty)
                    {
                        current.set.ParentGUID = topLevelParent;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first node in pre-order whose set GUID equals the argument. Guid.Empty never
        /// matches and returns null at once.
        /// </summary>
        private Node FindNode(Guid guid)
        {
            if (guid != Guid.Empty)
            {
                foreach (Node node in nodes)
                {
                    foreach (Node child in GetEnumerationOfSelfAndChilds(node))
                    {
                        if (child.set.GUID == guid)
                        {
                            return child;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Yields the node itself and then its descendants depth-first, producing the pre-order
        /// that both the GUID refresh and the output list depend on.
        /// </summary>
        private IEnumerable<Node> GetEnumerationOfSelfAndChilds(Node node)
        {
            yield return node;

            foreach (Node child in node.childs)
            {
                IEnumerable<Node> e = GetEnumerationOfSelfAndChilds(child);
                foreach (Node c in e)
                {
                    yield return c;
                }
            }
        }

        private void InitList(List<MarkerSearchSet> list)
        {
            foreach (MarkerSearchSet item in list)
            {
                nodes.Add(new Node(item));
            }
        }
    }
}
