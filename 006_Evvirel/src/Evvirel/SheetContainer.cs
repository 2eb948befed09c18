/*
 * Builds a tree of named containers, each holding sheets and child containers, and reports whether
 * any sheet exists anywhere below a node.
 */
using System.Collections.Generic;
using vim;


namespace Evvirel
{
    public class SheetContainer
    {
        public string m_name;
        public bool hasChild {
            get
            {
                if(m_childs.Count == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// The setters are private, so both lists are created once in the constructor and changed
        /// only through Add.
        /// </summary>
        public List<SSheet> m_sheets { get; private set; }
        public List<SheetContainer> m_childs { get; private set; }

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
        /// Recursive: a container is empty only if it has no sheets and every descendant is empty.
        /// A root with no sheets whose only child holds one sheet returns false.
        /// </summary>
        public bool isEmpty()
        {
            if (m_sheets.Count > 0)
            {
                return false;
            }

            if (m_childs == null || m_childs.Count == 0)
            {
                return true; // container is already empty
            }
            else
            {
                foreach (var child in m_childs)
                {
                    if (!child.isEmpty())
                    {
                        return false; // there are child elements
                    }
                }
                return true;
            }

        }
    }
}
