/*
 * Routes a main gallery item to the right opening action by its source and kind. Folders reopen
 * the main gallery inside that folder, with the path extended by the folder. Files go to the file
 * opener facade. Both collaborators are set through setters. The path provider is read with null
 * checks, while the facade is dereferenced without one, so SetFileOpenerFacade must have run
 * before any file is opened.
 */
using embedded_viewer;
using UnityEngine;
using ralveto.db;
using aux;

namespace cde.maingallery
{
    public class MainGalleryItemOpener : IPathSourceProviderChangeHandler, IFileOpenerFacadeChangeHandler
    {
        private IPathSourceProvider pathSourceProvider;
        private IFileOpenerFacade fileOpenerFacade;

        public void SetPathSourceProvider(IPathSourceProvider pathSourceProvider)
        {
            this.pathSourceProvider = pathSourceProvider;
        }

        public void SetFileOpenerFacade(IFileOpenerFacade fileOpenerFacade)
        {
            this.fileOpenerFacade = fileOpenerFacade;
        }

        public void Open(BoxItemModel boxItemModel, RevisionItemStruct revision, bool openAsDoc)
        {
            if (boxItemModel.IsFolder)
            {
                // The folder's path is the provider's path for the item plus a Box element for the
                // folder; the result is null if no provider is set or the provider returns no
                // path.
                PathSource pathSource = pathSourceProvider?.GetPathSourceForItem(boxItemModel)?.CloneAppendedWith(new PathSource.BoxElement(boxItemModel.Item, boxItemModel.ParentId));
                if (pathSource == null)
                {
                    // A null path is only logged; the gallery still opens, with a null path.
                    Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", boxItemModel.Name);
                }

                BoxOpenData baseOpenData = BoxOpenData.GetForFolder(boxItemModel.Item, null, pathSource, null);

                LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
            }
            else
            {
                // Non-folder Box items go to the file opener with the requested revision and open
                // mode.
                fileOpenerFacade.TryOpen(new FileOpener.TargetData(GeneralHelper.CreateNN<IMainGalleryItemModel>(boxItemModel).Value, revision), openAsDoc);
            }
        }

        public void Open(ProcoreFolderModel procoreFolderModel)
        {
            // The cast makes the call bind to the provider's IProcoreItemModel-typed parameter; a
            // Procore element for the folder is then appended.
            PathSource pathSource = pathSourceProvider?.GetPathSourceForItem((IProcoreItemModel)procoreFolderModel)?.CloneAppendedWith(new PathSource.ProcoreElement(procoreFolderModel.Folder));
            if (pathSource == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", procoreFolderModel.Name);
            }

            ProcoreOpenData baseOpenData = ProcoreOpenData.GetForFolder(procoreFolderModel.Folder, null, pathSource, null);

            LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
        }

        public void Open(ProcoreFileModel procoreFileModel, RevisionItemStruct revision, bool openAsDoc)
        {
            // Procore files take the same route to the file opener as Box files.
            fileOpenerFacade.TryOpen(new FileOpener.TargetData(GeneralHelper.CreateNN<IMainGalleryItemModel>(procoreFileModel).Value, revision), openAsDoc);
        }

        public void Open(ForgeFolderModel forgeFolderModel)
        {
            // Builds the path the same way as for Box folders, appending a Forge element for the
            // folder.
            PathSource pathSource = pathSourceProvider?.GetPathSourceForItem(forgeFolderModel)?.CloneAppendedWith(new PathSource.ForgeElement(forgeFolderModel.Folder, false));
            if (pathSource == null)
            {
                UnityEngine.Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", forgeFolderModel.Name);
            }

            ForgeOpenData baseOpenData = ForgeOpenData.GetForFolder(forgeFolderModel.Folder, null, pathSource, null);

            LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
        }

        public void Open(ForgeFileModel forgeFileModel, RevisionItemStruct revision, bool openAsDoc)
        {
            fileOpenerFacade.TryOpen(new FileOpener.TargetData(GeneralHelper.CreateNN<IMainGalleryItemModel>(forgeFileModel).Value, revision), openAsDoc);
        }
    }
}
