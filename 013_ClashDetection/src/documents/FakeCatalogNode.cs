/*
 * Represents a catalog's position as a childless node whose order is stored in the
 * "hierarchy.order" description entry of the Folder document it wraps. Assigning the document,
 * including in the constructor, reads that entry back into the order. Setting the order writes the
 * entry, creating the description containers if needed, and saves the folder right away. Documents
 * that are not a Folder keep the order only in memory.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project;

namespace documents
{
    public class FakeCatalogNode: DocumentNode
    {
        public FakeCatalogNode(IDocument data):base(DocumentNodeTypeEnum.FakeCatalog)
        {
            Document = data;
        }

        const string hierarchyOrderKey = "hierarchy.order";

        private int _order;
        public override int Order { get { return _order; } internal set 
        {
            // Unchanged values return early, so assigning the same order does not trigger a
            // database save.
            if (_order == value) return;
            _order = value;
            Folder folder = Document as Folder;
            if(folder == null)return;
            if(folder.desc == null)folder.desc = new vim.ObjectDescripData();
            if (folder.desc.descriptions == null) folder.desc.descriptions = new List<vim.EntryStringString>();
            var entry = GetEntry(folder.desc.descriptions, hierarchyOrderKey);
            if (entry != null) entry.value = _order.ToString();
            else folder.desc.descriptions.Add(new vim.EntryStringString {key = hierarchyOrderKey, value = _order.ToString()});
            // A failed save is only logged, and the new order stays in memory anyway.
            if(!folder.SaveChanges())
            Debug.LogErrorFormat("couldn't save changes in db for node: {0} | {1}", Title, Id);
        } }

        public override IDocument Document
        {
            get => base.Document;
            protected internal set
            {
                // Reassigning the same document skips the re-read; a new document resets the Id
                // and reloads the order.
                if (Document == value) return;
                base.Document = value;
                UpdateDataFromDocument();
            }
        }

        /// <summary>
        /// True as soon as the entry exists, even if its value does not parse as a number.
        /// </summary>
        public bool IsOrderWasReasigned
        {
            get
            {
                Folder folder = Document as Folder;
                if(folder == null)return false;
                if(folder.desc == null || folder.desc.descriptions == null)return false;
                return GetEntry(folder.desc.descriptions, hierarchyOrderKey) != null;
            }
        }

        /// <summary>
        /// The fixed "." title ignores writes, so Title cannot change the Id.
        /// </summary>
        public override string Title
        {
            get => ".";
            set { }
        }

        public override int ChildrenCount
        {
            get { return 0; }
        }

        public override INode GetChild(int index)
        {
            return null;
        }

        public override int IndexOf(INode child)
        {
            return 0;
        }

        public override void UpdateDataFromDocument()
        {
            base.UpdateDataFromDocument();
            Folder folder = Document as Folder;
            if(folder == null)return;
            if(folder.desc == null || folder.desc.descriptions == null)return;
            foreach (vim.EntryStringString entry in folder.desc.descriptions)
            {
                if (hierarchyOrderKey != entry.key) continue;
                int tmp = -1;
                // Only the first matching entry is read; if it does not parse, the previous order
                // is kept.
                if(!int.TryParse(entry.value, out tmp))break;
                _order = tmp;
                return;
            }
        }

        private vim.EntryStringString GetEntry(List<vim.EntryStringString> descriptions, string key)
        {
            foreach (vim.EntryStringString entryStringString in descriptions)
            {
                if(key != entryStringString.key)continue;
                return entryStringString;
            }
            return null;
        }
    }
}
