/*
 * Keeps a tree of document nodes in step with the project's documents, with a root, catalogs named
 * by path segments, and item, folder and fake-catalog nodes. Handlers subscribed to ProjectManager
 * events add, remove, change or reset nodes in batches. After each batch they reorder the affected
 * parents and raise OnHierarchyWasChanged once. Nodes are found either by document UUID through a
 * depth-first search or by walking titles along a path, and missing catalogs on a document's path
 * are created on demand. Subclasses supply every node through the Build overloads. The viewpoint
 * node types at the end are a leaf whose order and title live in its document, plus plain catalog
 * and root nodes.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using static ralveto.Project;


namespace documents
{
    /// <summary>
    /// Abstract base that owns the root node and turns project document events into tree edits;
    /// concrete managers decide which node classes Build returns.
    /// </summary>
    public abstract class DocumentsManager
    {
        internal abstract FakeCatalogNode CreateFakeFolderNode(List<string> fullPath);

        /// <summary>
        /// Build(Root) must return a CatalogNode for path lookups to work, since FindExistCatalog
        /// and Find cast Root to CatalogNode and treat a failed cast as an empty tree.
        /// </summary>
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, string title);
        protected abstract DocumentNode Build(DocumentNodeTypeEnum type, IDocument rawData);

        /// <summary>
        /// Replaced only through Reset, which builds a new root each time.
        /// </summary>
        private DocumentNode _root;
        public DocumentNode Root
        {
            get { return _root; }
            // Assigning the same instance is ignored, so the hierarchy event fires only when a
            // different root is installed.
            private set
            {
                if(_root == value)
                {
                    return;
                }

                _root = value;
                FireOnWasChanged();
            }
        }

        public event Action OnHierarchyWasChanged;
        /// <summary>
        /// Receives the nodes reported as removed from the tree, raised once per removed document
        /// or once per DeleteNodes call.
        /// </summary>
        public event Action<ICollection<DocumentNode>> OnNodesWereDeleted;
        protected void FireOnWasChanged()
        {
            OnHierarchyWasChanged?.Invoke();
        }
        protected void FireOnWasDeleted(ICollection<DocumentNode> nodes)
        {
            OnNodesWereDeleted?.Invoke(nodes);
        }

        /// <summary>
        /// Reset reaches the abstract Build here, before any subclass constructor body has run.
        /// </summary>
        public DocumentsManager()
        {
            Reset();
        }

        /// <summary>
        /// Does nothing when no ProjectManager instance exists yet, so calling it early leaves the
        /// manager detached until it is called again.
        /// </summary>
        public virtual void Subscribe()
        {
            if(ProjectManager.Instance == null)
            {
                return;
            }

            ProjectManager.Instance.Prj4_AddedDocuments   += AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments += RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments += ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments  += CloseDocuments;
        }
        public virtual void Unsubscribe()
        {
            if(ProjectManager.Instance == null)
            {
                return;
            }

            ProjectManager.Instance.Prj4_AddedDocuments   -= AddDocuments;
            ProjectManager.Instance.Prj4_RemovedDocuments -= RemoveDocuments;
            ProjectManager.Instance.Prj4_ChangedDocuments -= ChangeDocuments;
            ProjectManager.Instance.Prj4_ClosedDocuments  -= CloseDocuments;
        }
        /// <summary>
        /// Only the hierarchy event is cleared; handlers on OnNodesWereDeleted stay attached.
        /// </summary>
        public virtual void ResetEvents()
        {
            OnHierarchyWasChanged = null;
        }

        #region General Methods
        public virtual void Reset()
        {
            Root = Build(DocumentNodeTypeEnum.Root);
        }
        /// <summary>
        /// Depth-first search by document UUID. Item and Folder nodes match on their document's
        /// UUID and are never descended into. Every other node type is compared by its Id and then
        /// searched child by child, and the first hit wins.
        /// </summary>
        protected DocumentNode Find(string id, INode root)
        {
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }

            DocumentNode node = root as DocumentNode;
            if(node == null)
            {
                return null;
            }

            // A leaf with no document, or with a different UUID, ends this branch immediately.
            switch (node.NodeType)
            {
                case DocumentNodeTypeEnum.Item:
                case DocumentNodeTypeEnum.Folder:
                {
                    if(node.Document == null || node.Document.UUID != id)
                    {
                        return null;
                    }
                    return node;
                }
            }

            if (node.Id == id)
            {
                return node;
            }

            if (node.ChildrenCount == 0)
            {
                return null;
            }

            for (int i = 0; i < node.ChildrenCount; i++)
            {
                INode child = root.GetChild(i);
                DocumentNode result = Find(id, child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the catalog for fullPath and creates any missing segments beneath the deepest
        /// catalog that already exists. For [A,B,C], where only A exists, B is added under A at
        /// order -1 and A is reordered. C is then added under B at the fake catalog's order, or -1
        /// without one, and C is returned.
        /// </summary>
        protected virtual CatalogNode FindOrCreateCatalog(List<string> fullPath, FakeCatalogNode fakeCatalog)
        {
            int index;
            CatalogNode catalog = FindExistCatalog(fullPath, out index);
            // An index of -1 means the whole path already exists, so nothing is created.
            if (index == -1)
            {
                return catalog;
            }

            for (; index < fullPath.Count; index++)
            {
                string title = fullPath[index];

                CatalogNode newCatalog = Build(DocumentNodeTypeEnum.Catalog, title) as CatalogNode;
                // Only the last new catalog takes the fake catalog as a child and inherits its
                // order.
                if (index == fullPath.Count - 1)
                {
                    if(fakeCatalog != null)
                    {
                        newCatalog.AddChild(fakeCatalog, -1);
                    }

                    int order = fakeCatalog != null ? fakeCatalog.Order : -1;
                    catalog.AddChild(newCatalog, order);
                }
                else
                {
                    catalog.AddChild(newCatalog, -1);
                    catalog.ReorderChildrenContainer();
                }

                catalog = newCatalog;
            }

            return catalog;
        }
        /// <summary>
        /// Walks fullPath from the root and matches the first CatalogNode child with each title. On
        /// a missing segment it returns the deepest match, with index set to that segment's
        /// position. For [A,B] where A has no child B, it returns A with index 1.
        /// </summary>
        protected CatalogNode FindExistCatalog(List<string> fullPath, out int index)
        {
            CatalogNode parent = Root as CatalogNode;
            // A null or empty path resolves to the root with index -1.
            index = fullPath == null || fullPath.Count == 0 ? -1 : 0;
            if (parent == null || index == -1)
            {
                return parent;
            }

            for (; index < fullPath.Count; index++)
            {
                string title = fullPath[index];

                CatalogNode newCatalog = null;
                for (int i = 0; i < parent.ChildrenCount; i++)
                {
                    CatalogNode child = parent.GetChild(i) as CatalogNode;
                    if (child == null || child.Title != title)
                    {
                        continue;
                    }
                    newCatalog = child;
                    break;
                }

                if (newCatalog == null)
                {
                    return parent;
                }
                parent = newCatalog;
            }
            // Reaching the end means every segment matched, which is signalled with -1.
            index = -1;
            return parent;
        }
        protected DocumentNode Find(IReadOnlyList<string> fullPath)
        {
            return Find(fullPath, Root as CatalogNode, 0);
        }
        /// <summary>
        /// Resolves a title path from parent, starting at fullPath[index]. Only the first child
        /// with a matching title is tried, with no backtracking to later siblings. Any node type
        /// may match the last segment, but intermediate segments must be catalogs.
        /// </summary>
        protected DocumentNode Find(IReadOnlyList<string> fullPath, CatalogNode parent, int index)
        {
            // An empty path, or an index already past the end, returns null.
            if(parent == null || index >= fullPath?.Count)
            {
                return null;
            }

            for (; index < fullPath.Count; index++)
            {
                string title = fullPath[index];

                bool isLast = index == fullPath.Count - 1;
                for (int i = 0; i < parent.ChildrenCount; i++)
                {
                    DocumentNode child = parent.GetChild(i) as DocumentNode;
                    // Non-DocumentNode children become null here and never match a non-null title.
                    if(!string.Equals(child?.Title, title))
                    {
                        continue;
                    }

                    if(isLast)
                    {
                        return child;
                    }

                    CatalogNode catalog = child as CatalogNode;
                    if(catalog == null)
                    {
                        return null;
                    }

                    return Find(fullPath, catalog, index + 1);
                }

                return null;
            }

            return null;
        }
        #endregion

        #region On Change Project Handlers
        /// <summary>
        /// Documents whose UUID is already in the tree are skipped, so repeated add events do not
        /// duplicate nodes.
        /// </summary>
        private void AddDocuments(List<IDocument> documents)
        {
            List<DocumentNode> changedNodes = new List<DocumentNode>();
            foreach (IDocument item in documents)
            {
                DocumentNode checkNode = Find(item.UUID, Root);
                if(checkNode != null)
                {
                    continue;
                }

                DocumentNode change = Add(item);
                if (change != null)
                {
                    changedNodes.Add(change);
                }
            }
            // Parents are reordered only after all insertions, so a parent holding several new
            // nodes is reordered with all of them present.
            if(changedNodes.Count > 0)
            {
                foreach (DocumentNode node in changedNodes)
                {
                    CatalogNode parent = node.Parent as CatalogNode;
                    parent.ReorderChildrenContainer();

                    // A fake catalog also lives in its containing catalog's level, so the
                    // grandparent is reordered too.
                    if(node.NodeType == DocumentNodeTypeEnum.FakeCatalog)
                    {
                        (parent.Parent as CatalogNode).ReorderChildrenContainer();
                    }
                }

                FireOnWasChanged();
            }
        }
        /// <summary>
        /// Each successful Remove raises its own deletion event, but the hierarchy event fires at
        /// most once per batch.
        /// </summary>
        private void RemoveDocuments(List<IDocument> documents)
        {
            bool wasChange = false;
            foreach (IDocument item in documents)
            {
                if(Remove(item))
                {
                    wasChange = true;
                }
            }
            if(wasChange)
            {
                FireOnWasChanged();
            }
        }
        /// <summary>
        /// Every found node is returned by Change, even one whose path is unchanged, so its parent
        /// is always reordered in case the new data affects ordering.
        /// </summary>
        protected virtual void ChangeDocuments(List<DocumentChange> changes)
        {
            List<DocumentNode> changedNodes = new List<DocumentNode>();
            foreach (DocumentChange change in changes)
            {   
                DocumentNode node = Change(change.doc, change.fields);
                if(node != null)
                {
                    changedNodes.Add(node);
                }
            }
            if(changedNodes.Count > 0)
            {
                foreach (DocumentNode node in changedNodes)
                {
                    CatalogNode parent = node.Parent as CatalogNode;
                    parent.ReorderChildrenContainer();

                    if(node.NodeType == DocumentNodeTypeEnum.FakeCatalog)
                    {
                        (parent.Parent as CatalogNode).ReorderChildrenContainer();
                    }
                }

                FireOnWasChanged();
            }
        }
        /// <summary>
        /// The document list is ignored, and the whole tree is replaced by a fresh root without
        /// raising OnNodesWereDeleted.
        /// </summary>
        protected virtual void CloseDocuments(List<IDocument> documents)
        {
            Reset();
        }
        #endregion

        #region Add/Remove/Change Document
        /// <summary>
        /// Places a new node under the catalog named by every path segment but the last, which is
        /// the document's own title. A document with an empty path throws in RemoveAt, and that
        /// exception is logged and null is returned. The same happens to any other exception.
        /// </summary>
        protected virtual DocumentNode Add(IDocument item)
        {
            if(item == null)
            {
                return null;
            }

            try
            {
                List<string> path = item.path;

                DocumentNodeTypeEnum nodeType = item is Folder ? DocumentNodeTypeEnum.Folder : DocumentNodeTypeEnum.Item;
                DocumentNode newNode = Build(nodeType, item);

                List<string> folderPath = new List<string>(path);
                folderPath.RemoveAt(folderPath.Count - 1);

                // Non-null only when Build produced a FakeCatalogNode, which FindOrCreateCatalog
                // then places along with its new catalog.
                FakeCatalogNode fakeCatalog = newNode as FakeCatalogNode;
                CatalogNode parent = FindOrCreateCatalog(folderPath, fakeCatalog);
                if (parent == null)
                {
                    return null;
                }

                // The node's own Order decides its position among its siblings.
                parent.AddChild(newNode, newNode.Order);
                return newNode;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns true only when a node with the document's UUID was found and deleted; exceptions
        /// are logged and reported as false.
        /// </summary>
        protected virtual bool Remove(IDocument item)
        {
            if(item == null)
            {
                return false;
            }

            try
            {
                string uuid = item.UUID;
                DocumentNode node = Find(uuid, Root);
                if (node == null)
                {
                    return false;
                }

                // The nodes DeleteChild reports, not just the requested one, go to
                // OnNodesWereDeleted.
                List<DocumentNode> deletedNodes = (node.Parent as CatalogNode).DeleteChild(node);
                FireOnWasDeleted(deletedNodes);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return false;
            }
        }
        /// <summary>
        /// Refreshes the node from its document, and when the Path flag is set, moves it to the
        /// catalog for its new folder path. The node is returned so the caller can reorder its
        /// parent. Null is returned when the document is unknown or an exception was logged.
        /// </summary>
        protected virtual DocumentNode Change(IDocument item, DocumentChange.Field chageType)
        {
            if(item == null)
            {
                return null;
            }

            try
            {
                string uuid = item.UUID;
                DocumentNode node = Find(uuid, Root);
                if (node == null)
                {
                    return null;
                }
                node.UpdateDataFromDocument();

                if(chageType.Has(DocumentChange.Field.Path))
                {
                    CatalogNode oldCatalog = node.Parent as CatalogNode;
                    
                    List<string> newPath = new List<string>(item.path);
                    newPath.RemoveAt(newPath.Count - 1);

                    FakeCatalogNode fakeCatalog = node as FakeCatalogNode;
                    CatalogNode newCatalog = FindOrCreateCatalog(newPath, fakeCatalog);
                    // Nodes already under the right catalog are not detached, so a change that
                    // touches only other fields leaves placement alone.
                    if(newCatalog != oldCatalog )
                    {
                        oldCatalog.RemoveChild(node);
                        newCatalog.AddChild(node, node.Order);

                        // The old catalog is optimized after the node leaves it, and any nodes
                        // this drops are announced as deleted.
                        List<DocumentNode> deleted = oldCatalog.OptimizeTree();
                        if(deleted != null)
                        {
                            FireOnWasDeleted(deleted);
                        }
                    }
                }

                return node;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return null;
            }
        }
        /// <summary>
        /// Nodes without a catalog parent, such as the root, are skipped. The event fires once with
        /// everything removed, and the same list is returned.
        /// </summary>
        public virtual IList<DocumentNode> DeleteNodes(IList<DocumentNode> nodes)
        {
            List<DocumentNode> deletedNodes = new List<DocumentNode>(nodes.Count);
            foreach (var node in nodes)
            {
                CatalogNode catalog = node.Parent as CatalogNode;
                if (catalog == null)
                {
                    continue;
                }

                List<DocumentNode> nodeDeleted = catalog.DeleteChild(node);
                deletedNodes.AddRange(nodeDeleted);
            }

            if (deletedNodes.Count > 0)
            {
                FireOnWasDeleted(deletedNodes);
            }

            return deletedNodes;
        }
        /// <summary>
        /// Rewrites stored document paths after a node has been moved or renamed. A catalog
        /// recomputes its Id and passes it to each child as that child's folder path. Item and
        /// Folder nodes rebuild their document's path and save it. Other node types are left
        /// unchanged.
        /// </summary>
        internal static void ChangePath(DocumentNode node, string folderPath)
        {
            switch (node.NodeType)
            {
                case DocumentNodeTypeEnum.Catalog:
                {
                    node.ResetId();
                    for (int i = 0; i < node.ChildrenCount; i++)
                    {
                        ChangePath(node.GetChild(i) as DocumentNode, node.Id);
                    }
                    break;
                }
                case DocumentNodeTypeEnum.Item:
                case DocumentNodeTypeEnum.Folder:
                {
                    List<string> parts = node.Document.path;
                    // The title is read before Clear because a viewpoint's Title is the last
                    // element of this same list.
                    string title = node.Title;

                    parts.Clear();

                    // Empty segments are dropped, so "/A/B/" with title "V" becomes [A, B, V].
                    foreach (string part in folderPath.Split('/'))
                    {
                        if (string.IsNullOrEmpty(part))
                        {
                            continue;
                        }
                        parts.Add(part);
                    }
                    parts.Add(title);

                    // The Id is recomputed after the path change, and a failed save is only
                    // logged; the in-memory path keeps its new value.
                    node.ResetId();
                    if(!node.Document.SaveChanges())
                    {
                        Debug.LogErrorFormat("can't save changes (new path: {0}) for: {1}", folderPath, node.Id);
                    }
                    break;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Leaf viewpoint node whose order and title are stored in its document rather than in fields
    /// of its own.
    /// </summary>
    public sealed class ViewpointNode : DocumentNode
    {
        private IDocument _document;
        public override IDocument Document
        {
            get { return _document; }
            // Replacing the document recomputes the Id, since the Id depends on the document.
            protected internal set
            {
                if(_document == value)
                {
                    return;
                }

                _document = value;
                ResetId();
            }
        }
        public bool IsRawDataValid { get; set; }
        public vim.SViewPoint5 RawData5 {get; set;}
        /// <summary>
        /// Lazily filled from the "ViewOrder" description. A missing value gives -1, while text
        /// that fails to parse gives 0, because TryParse sets its output to 0 on failure.
        /// </summary>
        private int? cachedOrder = null;
        public override int Order
        {
            get
            {
                if (!cachedOrder.HasValue)
                {
                    // Read only once; later edits to the description made without this setter are
                    // not seen.
                    string orderStr = Document.GetDesc("ViewOrder");
                    int order = -1;
                    if (orderStr != null)
                    {
                        Int32.TryParse(orderStr, out order);
                    }
                    cachedOrder = order;
                }
                return cachedOrder.Value;
            }
            internal set
            {
                // Comparing against the getter loads the cache first, so an unchanged value writes
                // nothing to the document.
                if (Order != value)
                {
                    cachedOrder = value;
                    Document.SetDesc("ViewOrder", value.ToString());
                }
            }
        }
        /// <summary>
        /// The title is the last element of the document's path, and setting it edits that list in
        /// place and then recomputes the Id.
        /// </summary>
        public override string Title
        {
            get 
            {
                if (Document == null)
                {
                    return string.Empty;
                }
                return Document.path[Document.path.Count - 1];
            }
            set
            {
                if (Document == null || Document.path[Document.path.Count - 1] == value)
                {
                    return;
                }
                Document.path[Document.path.Count - 1] = value;
                ResetId();
            }
        }

        /// <summary>
        /// Unknown marks the value as not yet computed, so ViewpointType derives it only once.
        /// </summary>
        SceneChangeTypeEnum _viewpointFilterType = SceneChangeTypeEnum.Unknown;


        public ViewpointNode(IDocument data) : base(DocumentNodeTypeEnum.Item)
        {
            Document       = data;
            IsRawDataValid = true;
        }
        /// <summary>
        /// Viewpoints are leaves: no children, GetChild always returns null and IndexOf always
        /// returns 0.
        /// </summary>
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

        /// <summary>
        /// Flags computed on first read: Sheet when the raw data names a sheet, SectionCut when it
        /// has at least one section plane. The result is cached even when RawData5 is null on that
        /// read, so raw data set later is not reflected.
        /// </summary>
        public SceneChangeTypeEnum ViewpointType
        {
            get
            {
                if( _viewpointFilterType == SceneChangeTypeEnum.Unknown )
                {
                    _viewpointFilterType = SceneChangeTypeEnum.None;
                    if( RawData5 != null )
                    {
                        if ( !string.IsNullOrEmpty( RawData5.sheetGuid ) )
                        {
                            _viewpointFilterType |= SceneChangeTypeEnum.Sheet;
                        }

                        List<vim.SPlane5> sections = RawData5.sections;
                        if( sections != null && sections.Count > 0 )
                        {
                            _viewpointFilterType |= SceneChangeTypeEnum.SectionCut;
                        }
                    }
                }

                return _viewpointFilterType;
            }
        }

        /// <summary>
        /// Fly mode is the inverse of walkMode. Without raw data it reports true and ignores
        /// writes.
        /// </summary>
        public bool FlyMode
        {
            get
            {
                if( RawData5 == null )
                {
                    return true;
                }

                return !RawData5.walkMode;
            }

            set
            {
                if( RawData5 == null || FlyMode == value )
                {
                    return;
                }

                RawData5.walkMode = !value;
            }
        }

        /// <summary>
        /// Without raw data the height comes from the current settings and writes are ignored;
        /// approximately equal values are not written.
        /// </summary>
        public float CameraHeight
        {
            get
            {
                if( RawData5 == null )
                {
                    return SettingsService.Instance.CurrentSettings.CameraHeight;
                }

                return RawData5.cameraHeight;
            }

            set
            {
                if( RawData5 == null || Mathf.Approximately( RawData5.cameraHeight, value ) )
                {
                    return;
                }

                RawData5.cameraHeight = value;
            }
        }
    }

    /// <summary>
    /// Viewpoint folder node with a title. The protected constructor lets subclasses choose another
    /// node type.
    /// </summary>
    public class ViewpointCatalogNode : CatalogNode
    {
        public ViewpointCatalogNode(string title) : base( DocumentNodeTypeEnum.Catalog )
        {
            Title = title;
        }
        protected ViewpointCatalogNode(DocumentNodeTypeEnum type) : base( type ) { }
    }

    /// <summary>
    /// Tree root for viewpoints, typed Root and with an empty title.
    /// </summary>
    public sealed class ViewpointRootNode : ViewpointCatalogNode
    {
        public ViewpointRootNode() : base( DocumentNodeTypeEnum.Root )
        {
            Title = string.Empty;
        }
    }
}
