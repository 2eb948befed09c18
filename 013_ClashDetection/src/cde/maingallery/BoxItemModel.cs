/*
 * Wraps one Box API item for the main gallery and exposes its name, folder state, file extension,
 * linked sheet and lazily cached flags. Most methods hand the model back to a collaborator
 * (opener, converter, selection checker, id) so that the collaborator picks its Box-specific
 * overload, which keeps provider logic out of generic gallery code. FileExtension and sheetDoc are
 * fixed in the constructor. ItemFlags is computed on first read and recomputed only after
 * SetItemFlagsDirty.
 */
namespace cde.maingallery
{
    using static amazon.lib.Box;
    using aux;
    using cde.multioperations;
    using cde.treetrace;
    using cde.util;
    using embedded_viewer;
    using loader;
    using paramData;
    using RevisionStory;
    using static ralveto.Project;

    /// <summary>
    /// Model representing information for a single one item inside Box gallery (List of items / Revisions).
    ///
    /// Main goal is to abstract Box API to Unity's more user-friendly UI layer (usually using prefabs).
    /// More details @ <see cref="ItemShort"/>.
    /// </summary>
    public class BoxItemModel : IMainGalleryItemModel
    {
        #region IMainGalleryItemModel (but not member of the interface) properties

        /// <summary>
        /// Evaluated from the current Item on every read, so Item must be assigned before this is
        /// used.
        /// </summary>
        public bool IsFolder => BoxHelper.CheckIsFolder(Item);

        #endregion IMainGalleryItemModel (but not member of the interface) properties

        /// <summary>
        /// Id of this items parent.
        /// </summary>
        public string ParentId { get; }

        /// <summary>
        /// Item returned from Box API.
        /// <see cref="ItemShort"/>.
        /// </summary>
        public ItemShort Item { get; }

        public string Name => Item.name;

        /// <summary>
        /// Stays null for folders and for files for which no CDE link could be created.
        /// </summary>
        public Sheet sheetDoc { get; }

        public BoxItemModel(ItemShort itemShort,
            string parentId)
        {
            // Item must be assigned before IsFolder is read below, because IsFolder is derived
            // from it.
            ParentId = parentId;
            Item = itemShort;
            if (!IsFolder) // folders dont have file names, sucker!
            {
                var itemLink = BoxHelper.CreateCdeLink(itemShort);
                if (itemLink.HasValue)
                {
                    // The sheet lookup runs only when CreateCdeLink produced a link.
                    sheetDoc = SheetsHelper.GetConnectedSheet((CdeFileLink)itemLink);
                }
            }
            // Folders keep an empty extension; files get the extension of Name without its leading
            // dot.
            FileExtension = string.Empty;
            if (!IsFolder)
                FileExtension = TypeHelper.GetFileExtensionNoDot(Name);
        }

        public void OpenIn(MainGalleryItemOpener opener,
            RevisionItemStruct revision,
            bool openAsDoc)
        {
            // The opener receives this as a BoxItemModel, which selects its Box handling.
            opener.Open(this, revision, openAsDoc);
        }

        public void OpenIn(MainGalleryParentOpener opener)
        {
            opener.Open(this);
        }

        public void OpenInInfoPanel(ICdeInfoFassad cdeInfoFassad)
        {
            cdeInfoFassad.Refresh(this);
        }

        public ElementWithTitle Convert(TreeTraceItemConverter converter)
        {
            return converter.Convert(this);
        }

        public BaseMultiOperationItem Convert(MultiOperationItemConverter converter)
        {
            return converter.Convert(this);
        }

        public IRevisionsHolder GetRevisionHolder()
        {
            // Without an id no revisions can be looked up, so the method returns null and callers
            // must check for it.
            if (this.Item != null && !string.IsNullOrEmpty(this.Item.id))
            {
                return new BoxHelper.RevisionsHolder(this.Item.id);
            }

            return null;
        }

        public ICdeFile CreateCdeFile()
        {
            return BoxHelper.CdeFile.TryCreate(this.Item.name, this.Item.id);
        }

        public PathSource GetPathSource(IPathSourceProvider provider)
        {
            return provider.GetPathSourceForItem(this);
        }

        public bool IsMultiSelectable(IMultiOperationSelectionChecker dataProvider)
        {
            return dataProvider.IsSelectable(this);
        }

        public bool IsMultiSelected(IMultiOperationSelectionChecker dataProvider)
        {
            return dataProvider.IsSelected(this);
        }

        public bool IsMultiSelectInteractable(IMultiOperationSelectionChecker dataProvider)
        {
            return dataProvider.IsInteractable(this);
        }

        public bool IsThis(NN<IMainGalleryItemId> id)
        {
            // Lets the id choose its BoxItemModel overload; ids from other providers answer false.
            return id.nn.IsThis(this);
        }

        public NN<IMainGalleryItemId> GetId()
        {
            // Wraps a new BoxItemId for this item's id; two such ids are the same when their
            // strings match.
            return GeneralHelper.CreateNN<IMainGalleryItemId>(new BoxItemId(this.Item.id)).Value;
        }

        public CDEId? TryGetCdeId()
        {
            // Folders and items without an id get no CDE id; files are tagged with the provider
            // key "box".
            if (this.Item == null || string.IsNullOrEmpty(this.Item.id) || this.IsFolder)
            {
                return null;
            }

            return new CDEId 
            {
                fileId = this.Item.id,
                provider = "box"
            };
        }

        /// <summary>
        /// Cached result of BoxHelper.GetItemFlags; null means it has not been computed yet or was
        /// marked dirty.
        /// </summary>
        private CDEItemFlags? _itemFlags;
        public CDEItemFlags ItemFlags
        {
            get
            {
                if (_itemFlags == null)
                {
                    // Computed once and reused until SetItemFlagsDirty clears the cache.
                    _itemFlags = BoxHelper.GetItemFlags(this.Item);
                }
                return _itemFlags.Value;
            }
        }

        public void SetItemFlagsDirty()
        {
            // Call this after the item's state may have changed, so the next ItemFlags read
            // recomputes the flags.
            _itemFlags = null;
        }

        public ILoader<string> GetThumbnailLoader()
        {
            // The decision rests on the extension alone; a null result means no thumbnail is
            // loaded.
            if (BoxHelper.CheckIsThumbnailDownloadable(FileExtension))
            {
                return BoxHelper.GetThumbnailLoader(Item);
            }

            return null;
        }

        public PropertyGridDataProviderBase GetInfoDataProvider()
        {
            // Folders and files get different property-grid providers for the info panel.
            if (IsFolder)
            {
                return new BoxFolderPropertyGridDataProvider(this);
            }

            return new BoxFilePropertyGridDataProvider(this);
        }

        #region Extension

        public string FileExtension { get; private set; }

        #endregion Extension
    }
}
