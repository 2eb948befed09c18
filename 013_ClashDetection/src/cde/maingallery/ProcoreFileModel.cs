/*
 * Wraps one Procore file as a gallery item. Most members hand this typed model back to the object
 * passed in (opener, converter, info facade, path provider, selection checker), so overload
 * resolution picks the handler meant for files. The constructor looks up a connected sheet from
 * the CDE link of the file's last version and takes the extension from the name. Flags are
 * computed on first read and cached until SetItemFlagsDirty.
 */
namespace cde.maingallery
{
    using static amazon.lib.Procore;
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
    /// One Procore file in the gallery, the counterpart of <see cref="BoxItemModel"/>; written
    /// from its callers (the Procore items contexts, openers, converters and checkers).
    /// </summary>
    public class ProcoreFileModel : IProcoreItemModel
    {
        public File File { get; }

        public bool IsFolder => false;

        public string Name => File.name;

        public string FileExtension { get; }

        public Sheet sheetDoc { get; }

        public long? ParentId => File.parent_id;

        public System.DateTime? ModificationDate => File.UpdatedAt;

        public ProcoreFileModel(File file)
        {
            File = file;
            // If no link can be made, sheetDoc stays null.
            var itemLink = ProcoreHelper.CreateCdeLink(file.LastVersion);
            if (itemLink.HasValue)
            {
                sheetDoc = SheetsHelper.GetConnectedSheet(itemLink.Value);
            }
            // Name reads File.name, so File has to be assigned before this line.
            FileExtension = TypeHelper.GetFileExtensionNoDot(Name);
        }

        public void OpenIn(MainGalleryItemOpener opener, RevisionItemStruct revision, bool openAsDoc)
        {
            // The revision and openAsDoc go to the opener as given; the folder model drops them.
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
            // A file without an id gets no holder; otherwise revisions are looked up by the file
            // id.
            return File?.id == null ? null : new ProcoreHelper.RevisionsHolder(File.id.Value);
        }

        public ICdeFile CreateCdeFile()
        {
            // The name and the nullable id go to TryCreate unchanged.
            return ProcoreHelper.CdeFile.TryCreate(Name, File.id);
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
            // The id object makes the comparison, through its own overload for this model.
            return id.nn.IsThis(this);
        }

        public NN<IMainGalleryItemId> GetId()
        {
            // The id wraps File.id as it is, in the same ProcoreItemId type that folders use.
            return GeneralHelper.CreateNN<IMainGalleryItemId>(new ProcoreItemId(File.id)).Value;
        }

        public CDEId? TryGetCdeId()
        {
            // A missing file or id yields no CDE id; otherwise the id becomes its decimal string
            // with provider "procore".
            if (File?.id == null)
            {
                return null;
            }

            return new CDEId
            {
                fileId = File.id.Value.ToString(),
                provider = "procore"
            };
        }

        /// <summary>
        /// Null means the flags have not been computed since creation or the last
        /// SetItemFlagsDirty.
        /// </summary>
        private CDEItemFlags? _itemFlags;
        public CDEItemFlags ItemFlags
        {
            get
            {
                // Only the first read after creation or after being marked dirty asks
                // ProcoreHelper; later reads reuse the value.
                if (_itemFlags == null)
                {
                    _itemFlags = ProcoreHelper.GetFileFlags(File);
                }
                return _itemFlags.Value;
            }
        }

        public void SetItemFlagsDirty()
        {
            // Clearing the cache makes the next ItemFlags read compute the flags again from File.
            _itemFlags = null;
        }

        /// <summary>
        /// Procore gives no thumbnails.
        /// </summary>
        public ILoader<string> GetThumbnailLoader()
        {
            return null;
        }

        public PropertyGridDataProviderBase GetInfoDataProvider()
        {
            // A new provider is made on each call, without being given this file.
            return new paramData.ProcoreFilePropertyGridDataProvider();
        }
    }
}
