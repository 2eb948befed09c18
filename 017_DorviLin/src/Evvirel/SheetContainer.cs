/*
 * Tree of named sheet folders: each node holds its own sheets and child folders. isEmpty and
 * GetSheetsCount walk the whole subtree.
 */
using System.Collections.Generic;
using vimexp;

namespace Evvirel
{
    public class SheetContainer
    {
        public bool hasChild
        {
            get
            {
                if (m_childs.Count != 0)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Sheets directly in this folder, not in its children.
        /// </summary>
        public List<vim.SSheet> m_sheets { get; private set; }
        public List<SheetContainer> m_childs { get; private set; }
        public string m_name;

        public SheetContainer(string name)
        {
            m_name = name;
            m_sheets = new List<vim.SSheet>();
            m_childs = new List<SheetContainer>();
        }

        public void Add(SheetContainer child)
        {
            m_childs.Add(child);
        }

        public void Add(vim.SSheet sheet)
        {
            m_sheets.Add(sheet);
        }

        /// <summary>
        /// True only when no sheet exists anywhere in this subtree, so a folder with only empty
        /// subfolders counts as empty.
        /// </summary>
        public bool isEmpty()
        {
            if (m_sheets.Count > 0)
                return false;

            if (m_childs == null)
                return true;
            else if (m_childs.Count == 0)
                return true;

            // Any non-empty child makes this folder non-empty.
            foreach (var cont in m_childs)
            {
                if (!cont.isEmpty())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds to count, so callers start it at zero; a folder with 2 sheets and one child with 3
        /// gives +5.
        /// </summary>
        public void GetSheetsCount(ref int count)
        {
            count += m_sheets.Count;
            if (m_childs != null)
            {
                foreach (var cont in m_childs)
                {
                    cont.GetSheetsCount(ref count);
                }
            }
        }
    }
}
