/*
 * Holds a tree of named nodes, each with its own sheets and child nodes, built up through the two
 * Add overloads; isEmpty and GetSheetsCount both walk the whole tree recursively, depth first.
 */
using System.Collections.Generic;
using visualizationlib;
using vimexp;
using vim;
using amazon.lib;

namespace Evvirel
{
    public class SheetContainer
    {
        public string m_name;
        public List<SSheet> m_sheets { get; private set; }
        public List<SheetContainer> m_childs { get; private set; }

        public bool hasChild { get { if (m_childs.Count != 0) return false; else return true; } }
        public SheetContainer(string name)
        {
            m_name = name;
            m_sheets = new List<SSheet>();
            m_childs = new List<SheetContainer>();
        }

        public void Add(SheetContainer child)
        {
            m_childs.Add(child);
        }

        public void Add(SSheet sheet)
        {
            m_sheets.Add(sheet);
        }

        /// <summary>
        /// A node is empty only when it has no sheets and every descendant is empty; the walk stops
        /// at the first child that is not empty.
        /// </summary>
        public bool isEmpty()
        {
            if (m_sheets.Count > 0)
            {
                return false;
            }
            if (m_childs == null || m_childs.Count == 0)
            {
                return true;
            }

            foreach (SheetContainer child in m_childs)
            {
                if (!child.isEmpty())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds onto count rather than setting it, so callers start at zero; a root with 2 sheets
        /// and one child with 3 sheets turns 0 into 5.
        /// </summary>
        public void GetSheetsCount(ref int count)
        {
            count += m_sheets.Count;

            if (m_childs != null)
            {
                foreach (SheetContainer child in m_childs)
                {
                    child.GetSheetsCount(ref count);
                }
            }
        }
    }
}
