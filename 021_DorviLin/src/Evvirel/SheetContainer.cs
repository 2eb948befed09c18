/*
 * Holds a named tree of sheets: each container keeps its own sheets and any number of child
 * containers, both filled through the Add overloads.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using vim;


namespace Evvirel
{
    public class SheetContainer
    {
        public string m_name;
        public List<SSheet> m_sheets { get; private set; }
        public List<SheetContainer> m_childs { get; private set; }

        public bool hasChild
        {
            get => m_childs.Count != 0;
        }

        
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
        /// Checks own sheets first, then recurses depth-first; a container with no sheets anywhere
        /// in its subtree counts as empty, so childless and sheetless gives true.
        /// </summary>
        public bool isEmpty()
        {
            if (m_sheets.Count > 0)
                return false;

            if (m_childs == null || m_childs.Count == 0)
                return true;

            foreach (SheetContainer child in m_childs)
            {
                if (!child.isEmpty())
                    return false;
            }

            return true;
        }

    }
}
