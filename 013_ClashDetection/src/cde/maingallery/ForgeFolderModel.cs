/*
 * Wraps one Forge folder record as a gallery item, in the same shape as the file model. Opener,
 * converter, provider and checker methods pass the model to the folder overloads. File-only
 * members always return null or empty: no sheet, size, revisions, CDE file, CDE id or thumbnail.
 * Item flags are computed from the folder on first read and cached until SetItemFlagsDirty clears
 * them.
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
    /// One Forge (BIM 360) folder in the gallery, the counterpart of <see cref="BoxItemModel"/>;
    /// written from its callers (the Forge items contexts, openers, converters and checkers).
    /// </summary>
    public class ForgeFolderModel : IForgeItemModel
    {
        public FolderInfo Folder { get; }

        public bool IsFolder => true;

        public string Name => Folder.GetName();

        /// <summary>
        /// Folders keep an empty extension.
        /// </summary>
        public string FileExtension => string.Empty;

        public Sheet sheetDoc => null;

        public string ParentId => Folder.parent_folder_id;

        /// <summary>
        /// Taken from the folder record itself, since a folder has no version to read it from.
        /// </summary>
        public System.DateTime? ContentModifiedAt => Folder.lastModifiedTime;

        public long? Size => null;

        public ForgeFolderModel(FolderInfo folder)
        {
            Folder = folder;
        }

        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc)
        {
            // The revision and openAsDoc arguments are ignored; the opener receives only the
            // folder.
            opener.Open(this);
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

        /// <summary>
        /// Folders have no revisions.
        /// </summary>
        public IRevisionsHolder GetRevisionHolder()
        {
            return null;
        }

        public ICdeFile CreateCdeFile()
        {
            // Always null, so callers must handle a missing CDE file for folder items.
            return null;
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
            // Built from Folder.id, just as the file model builds its id from File.id.
            return GeneralHelper.CreateNN<IMainGalleryItemId>(new ForgeItemId(Folder.id)).Value;
        }

        /// <summary>
        /// Folders have no CDE id.
        /// </summary>
        public CDEId? TryGetCdeId()
        {
            return null;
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
                // GetFolderFlags; later reads return the cached value.
                if (_itemFlags == null)
                {
                    _itemFlags = ForgeHelper.GetFolderFlags(Folder);
                }
                return _itemFlags.Value;
            }
        }

        public void SetItemFlagsDirty()
        {
            // The next ItemFlags read computes the flags again from Folder.
            _itemFlags = null;
        }

        public ILoader<string> GetThumbnailLoader()
        {
            // Always null, so a folder row gets no thumbnail loader.
            return null;
        }

        public PropertyGridDataProviderBase GetInfoDataProvider()
        {
            // A new provider is built on each call, bound to this model.
            return new paramData.ForgeFolderPropertyGridDataProvider(this);
        }
    }
}
