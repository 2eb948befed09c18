/*
 * Loads a Procore folder for the main gallery, the root when no id is given, and reports the
 * outcome through the OnSuccess or OnError event. Load starts the request and returns a
 * LoadingContext immediately. The shared callback checks the response and builds a recursive
 * search context, a plain folder context or an error context, using the settings taken from
 * BaseOpenData. Unlike the Box and Forge loaders, its table header shows only the modification
 * date column.
 */
using System;
using static amazon.lib.Procore;
using ralveto;
using cde.util;

namespace cde.maingallery
{
    public class ProcoreItemsLoader : IItemsLoader
    {
        private IMainGalleryItemId itemToSelect;
        private SearchParams searchData;
        private long? folderId;
        private PathSource pathSource;

        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        public ProcoreItemsLoader(long? folderId, BaseOpenData baseOpenData)
        {
            this.folderId = folderId;
            this.searchData = baseOpenData.SearchData;
            this.pathSource = baseOpenData.PathSource;
            this.itemToSelect = baseOpenData.ItemToSelect;
        }

        public LoadingContext Load()
        {
            // A missing id means the root folder.
            if (!folderId.HasValue)
            {
                ProcoreHelper.RequestRootFolder(OnProcoreFolderRequestDone);
            }
            else
            {
                ProcoreHelper.RequestFolder(folderId, OnProcoreFolderRequestDone);
            }

            return new LoadingContext(CreateTableHeaderPresenter(), pathSource);
        }

        private void OnProcoreFolderRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, Folder loadedFolder)
        {
            // Success needs the issuing project to still be loaded and a folder to be returned;
            // anything else, including a project switched mid-request, takes the error path.
            if (LoadedProject.Instance == project && loadedFolder != null)
            {
                OnSuccess?.Invoke(GetItemsContext(result, loadedFolder));
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private IItemsContext GetItemsContext(amazon.lib.ResultInfo result, Folder loadedFolder)
        {
            // A subfolder search picks the recursive context on includeSubfolders alone, even when
            // the search text is empty.
            if (searchData != null && searchData.includeSubfolders)
            {
                return new ProcoreRecursiveSearchContext(loadedFolder, GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), searchData, pathSource, itemToSelect);
            }
            else
            {
                return new ProcoreItemsContext(loadedFolder, GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), pathSource, searchData, itemToSelect);
            }
        }

        private BaseErrorContext GetErrorContext(ralveto.Project project, amazon.lib.ResultInfo resultInfo)
        {
            // A missing login gets the Procore logged-out context; every other failure goes to the
            // generic context chosen from the result.
            if (loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return new ProcoreLoggedOutErrorContext(CreateTableHeaderPresenter(), pathSource);
            }
            else
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, pathSource);
            }
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // A new presenter is made on each call, with only the modification date column and the
            // Procore comparer.
            return new TableHeaderPresenter(PropTypeFlags.ModificationDate, ProcoreItemComparer.Instance);
        }
    }
}
