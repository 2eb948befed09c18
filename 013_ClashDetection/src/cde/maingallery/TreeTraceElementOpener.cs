/*
 * Opens the folder behind a clicked tree trace element in the gallery. It keeps the path source
 * provider handed over on context switches and the currently selected item. From them it builds
 * open data that carries the target folder, an updated load path and the id of the item to select
 * there. Root elements open a shortcut, folder elements open that folder, and the home element
 * opens the home folder, each through the Gallery instance.
 */
using aux;
using amazon.lib;
using cde.homefolder;
using cde.treetrace;
using UnityEngine;

namespace cde.maingallery
{
    public class TreeTraceElementOpener : ITreeTraceElementOpener, IPathSourceProviderChangeHandler
    {
        private IPathSourceProvider psProvider;
        private IMainGalleryItemModel selectedItem;
        /// <summary>
        /// Two id providers turn path elements into ids for the two views that can be opened: home
        /// folder items and main gallery items.
        /// </summary>
        private HomeFolderPSElementIdProvider homeFolderIdProvider = new HomeFolderPSElementIdProvider();
        private MainGalleryPSElementIdProvider mainGalleryIdProvider = new MainGalleryPSElementIdProvider();

        public void SetPathSourceProvider(IPathSourceProvider psProvider)
        {
            this.psProvider = psProvider;
        }

        public void SetSelectedItem(IMainGalleryItemModel item)
        {
            // The selected item is preferred over the provider when picking the path source, so
            // this should be updated whenever the selection changes.
            selectedItem = item;
        }

        public void Open(BoxRootElement element)
        {
            // The root is described as a path element so the loaded path can tell which child of
            // the root to select after opening.
            PathSource.BoxElement psElement = new PathSource.BoxElement(element.OptionalShortcut, "0");
            IMainGalleryItemId idToSelect = GetGalleryItemToSelect(psElement);

            var openData = BoxOpenData.GetForShortcut(element.OptionalShortcut, idToSelect);
            Gallery.Instance.ShowMainGallery(openData);
        }

        public void Open(BoxFolderElement element)
        {
            // With no path source the folder still opens, but with no item to select and a null
            // load path.
            IMainGalleryItemId targetId = null;
            PathSource currentLoadPath = GetPathSource();

            if (currentLoadPath == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.FolderItem.name);
            }
            else
            {
                PathSource.BoxElement psElement = new PathSource.BoxElement(element.FolderItem, element.ParentId);
                targetId = GetGalleryItemToSelect(psElement);

                // Going back to a folder already on the loaded path truncates the path at that
                // element; any other folder is appended as a new deepest element.
                if (currentLoadPath.ContainsLoadedElement(psElement))
                    currentLoadPath = currentLoadPath.CloneTruncatedUntil(psElement);
                else
                    currentLoadPath = currentLoadPath.CloneAppendedWith(psElement);
            }

            var openData = BoxOpenData.GetForFolder(element.FolderItem, targetId, currentLoadPath);
            Gallery.Instance.ShowMainGallery(openData);
        }

        public void Open(HomeElement homeElement)
        {
            // The home folder selects the shortcut the current path started from, when there is
            // one.
            IHomeFolderItemId folderIdToSelect = GetHomeItemToSelect();

            var openData = new HomeOpenData(folderIdToSelect);
            Gallery.Instance.ShowHomeFolder(openData);
        }

        public void Open(ProcoreRootElement element)
        {
            PathSource.ProcoreElement psElement = new PathSource.ProcoreElement(Procore.ProjectRootFolderId);
            IMainGalleryItemId idToSelect = GetGalleryItemToSelect(psElement);

            var openData = ProcoreOpenData.GetForShortcut(idToSelect);
            Gallery.Instance.ShowMainGallery(openData);
        }

        public void Open(ProcoreFolderElement element)
        {
            IMainGalleryItemId targetId = null;
            PathSource currentLoadPath = GetPathSource();

            if (currentLoadPath == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Folder.name);
            }
            else
            {
                PathSource.ProcoreElement psElement = new PathSource.ProcoreElement(element.Folder);
                targetId = GetGalleryItemToSelect(psElement);

                if (currentLoadPath.ContainsLoadedElement(psElement))
                    currentLoadPath = currentLoadPath.CloneTruncatedUntil(psElement);
                else
                    currentLoadPath = currentLoadPath.CloneAppendedWith(psElement);
            }

            var openData = ProcoreOpenData.GetForFolder(element.Folder, targetId, currentLoadPath);
            Gallery.Instance.ShowMainGallery(openData);
        }

        public void Open(ForgeRootElement forgeRootElement)
        {
            // The root element is built with no folder and the second argument set, unlike folder
            // elements, which pass their folder and false.
            PathSource.ForgeElement psElement = new PathSource.ForgeElement(null, true);
            IMainGalleryItemId idToSelect = GetGalleryItemToSelect(psElement);

            var openData = ForgeOpenData.GetForShortcut(idToSelect);
            Gallery.Instance.ShowMainGallery(openData);
        }

        public void Open(ForgeFolderElement element)
        {
            IMainGalleryItemId targetId = null;
            PathSource currentLoadPath = GetPathSource();

            if (currentLoadPath == null)
            {
                Debug.LogWarningFormat("CDE Gallery: Failed to determine pathSource for {0}", element.Folder.GetName());
            }
            else
            {
                PathSource.ForgeElement psElement = new PathSource.ForgeElement(element.Folder, false);
                targetId = GetGalleryItemToSelect(psElement);

                if (currentLoadPath.ContainsLoadedElement(psElement))
                    currentLoadPath = currentLoadPath.CloneTruncatedUntil(psElement);
                else
                    currentLoadPath = currentLoadPath.CloneAppendedWith(psElement);
            }

            var openData = ForgeOpenData.GetForFolder(element.Folder, targetId, currentLoadPath);
            Gallery.Instance.ShowMainGallery(openData);
        }

        private PathSource GetPathSource()
        {
            // The selected item's path source wins. Only when there is no selected item, or it
            // yields none, is the provider's own path source used, and either may be null.
            return selectedItem?.GetPathSource(psProvider) ?? psProvider?.GetOwnPathSource();
        }

        /// <summary>
        /// The element following the target on the loaded path is the child the user came from, and
        /// it gets selected. Otherwise, including when no path source is available, the selected
        /// item's id is used.
        /// </summary>
        private IMainGalleryItemId GetGalleryItemToSelect(PathSource.Element targetElement)
        {
            // Example: with loaded path Root > A > B and target A, the next loaded element B is
            // turned into the id to select; its id lookup may still come back null.
            PathSource psSource = GetPathSource();

            if (psSource != null && psSource.GetNextLoadedElement(targetElement, out var selectPSElement))
                return selectPSElement.TryGetId<IMainGalleryItemId>(mainGalleryIdProvider);
            else
                return selectedItem?.GetId().nn;
        }

        private IHomeFolderItemId GetHomeItemToSelect()
        {
            // Without a path source there is no shortcut element to select.
            PathSource.Element shortcutElement = GetPathSource()?.TryGetShortcutElement();
            if (shortcutElement == null)
                return null;

            // The shortcut element's id is resolved by the home folder id provider, because the
            // home folder uses its own item id type.
            return shortcutElement.TryGetId<IHomeFolderItemId>(homeFolderIdProvider);
        }
    }
}
