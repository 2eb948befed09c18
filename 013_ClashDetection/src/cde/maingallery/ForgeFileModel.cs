/*
 * Wraps one Forge file record as a gallery item. Each opener, converter, provider and checker
 * method passes the model itself to the given object, so the file overload on that object is
 * chosen. The constructor works out the connected sheet and the extension once. Parent, modified
 * time and size are read from the file record on every access. Item flags are computed on first
 * read and cached until SetItemFlagsDirty clears them.
 */
namespace cde.maingallery
{
    using static amazon.lib.Forge;
    using aux;
    using cde.multioperations;
    using cde.treetrace;
    using cde.util;
    using embedded_viewer;
    using loader;
    using RevisionStory;
    using paramData;
    using static ralveto.Project;

    /// <summary>
    /// One Forge (BIM 360) file in the gallery, the counterpart of <see cref="BoxItemModel"/>;
    /// written from its callers (the Forge items contexts, openers, converters and checkers).
    /// </summary>
    public class ForgeFileModel : IForgeItemModel
    {
        public ItemInfo File { get; }

        public bool IsFolder => false;

        public string Name => File.GetName();

        public string FileExtension { get; }

        public Sheet sheetDoc { get; }

        /// <summary>
        /// The folder the file lies in, as the item's parent relationship names it.
        /// </summary>
        public string ParentId => File.parent_folder_id;

        /// <summary>
        /// Null when the file has no version, thanks to the null-conditional access; Size behaves
        /// the same way.
        /// </summary>
        public System.DateTime? ContentModifiedAt => File.version?.lastModifiedTime;

        public long? Size => File.version?.storageSize;

        public ForgeFileModel(ItemInfo file)
        {
            File = file;
            // When no link can be built, sheetDoc stays null.
            var itemLink = ForgeHelper.CreateCdeLink(file);
            if (itemLink.HasValue)
            {
                sheetDoc = SheetsHelper.GetConnectedSheet(itemLink.Value);
            }
            // Taken from Name at construction and not recomputed later.
            FileExtension = TypeHelper.GetFileExtensionNoDot(Name);
        }

        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc)
        {
            // The revision and openAsDoc flag are passed on unchanged to the opener's file
            // overload.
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
            // A missing file or empty id yields no holder rather than a holder for an empty id.
            return string.IsNullOrEmpty(File?.id) ? null : new ForgeHelper.RevisionsHolder(File.id);
        }

        public ICdeFile CreateCdeFile()
        {
            return ForgeHelper.CdeFile.TryCreate(Name, File.id);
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
            return id.nn.IsThis(this);
        }

        public NN<IMainGalleryItemId> GetId()
        {
            // The file id is wrapped in a ForgeItemId, and the Value of the created wrapper is
            // returned.
            return GeneralHelper.CreateNN<IMainGalleryItemId>(new ForgeItemId(File.id)).Value;
        }

        public CDEId? TryGetCdeId()
        {
            // A missing file or empty id yields no CDE id. Otherwise the id is paired with the
            // provider tag "forge".
            if (File == null || string.IsNullOrEmpty(File.id))
            {
                return null;
            }

            return new CDEId
            {
                fileId = File.id,
                provider = "forge"
            };
        }

        /// <summary>
        /// Null means the flags have not been computed yet or were marked dirty.
        /// </summary>
        private CDEItemFlags? _itemFlags;
        public CDEItemFlags ItemFlags
        {
            get
            {
                // Only the first read after construction or after SetItemFlagsDirty calls
                // GetFileFlags; later reads return the cached value.
                if (_itemFlags == null)
                {
                    _itemFlags = ForgeHelper.GetFileFlags(File);
                }
                return _itemFlags.Value;
            }
        }

        public void SetItemFlagsDirty()
        {
            // Clears the cache so the next ItemFlags read computes the flags again from File.
            _itemFlags = null;
        }

        /// <summary>
        /// Null when the item has no version to take the thumbnail from.
        /// </summary>
        public ILoader<string> GetThumbnailLoader()
        {
            return File.version != null ? ForgeHelper.GetThumbnailLoader(File.version) : null;
        }

        public PropertyGridDataProviderBase GetInfoDataProvider()
        {
            // A new provider is built on each call, bound to this model.
            return new paramData.ForgeFilePropertyGridDataProvider(this);
        }
    }
}
