/*
 * Loads one Box folder for the main gallery, either the root or a folder given by id, and reports
 * the outcome through the OnSuccess or OnError event. Load starts the asynchronous request and
 * returns a LoadingContext at once. The request callback then checks the response and builds
 * either an items context (plain or recursive search) or an error context. The settings read from
 * BaseOpenData in the constructor are passed on to whichever context is built.
 */
using System;
using static amazon.lib.Box;
using ralveto;
using cde.util;

namespace cde.maingallery
{
    public class BoxItemsLoader : IItemsLoader
    {
        private string folderId;
        private SearchParams searchData;
        private PathSource pathSource;
        private IMainGalleryItemId itemToSelect;

        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        /// <summary>
        /// Reads the search, path and selection settings once; the callback later uses these stored
        /// values.
        /// </summary>
        public BoxItemsLoader(string folderId, BaseOpenData baseOpenData)
        {
            this.folderId = folderId;
            this.searchData = baseOpenData.SearchData;
            this.pathSource = baseOpenData.PathSource;
            this.itemToSelect = baseOpenData.ItemToSelect;
        }

        public LoadingContext Load()
        {
            // A null or empty id means the root folder; both requests report to the same callback.
            if (string.IsNullOrEmpty(folderId))
            {
                BoxHelper.RequestRootFolder(OnBoxFolderRequestDone);
            }
            else
            {
                BoxHelper.RequestFolder(folderId, OnBoxFolderRequestDone);
            }

            // Returned before the request completes, so the caller has a header and path to show
            // while waiting.
            return new LoadingContext(CreateTableHeaderPresenter(), pathSource);
        }

        private void OnBoxFolderRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, Folder loadedFolder)
        {
            // A response counts as success only if the project that issued it is still the loaded
            // one and a folder came back; a project switched in the meantime is routed to the
            // error path.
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
            // The recursive context is chosen by includeSubfolders alone; with null searchData the
            // plain folder context is used.
            if (searchData != null && searchData.includeSubfolders)
            {
                return new BoxRecursiveSearchContext(loadedFolder, GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), searchData, pathSource, itemToSelect);
            }
            else
            {
                return new BoxItemsContext(loadedFolder, GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), pathSource, searchData, itemToSelect);
            }
        }

        private BaseErrorContext GetErrorContext(ralveto.Project project, amazon.lib.ResultInfo resultInfo)
        {
            // A missing login gets its own logged-out context; every other failure goes to the
            // generic context chosen from the result.
            if (loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return new BoxLoggedOutErrorContext(CreateTableHeaderPresenter(), pathSource);
            }
            else
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, pathSource);
            }
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // A fresh presenter is made on each call, with all property columns and the Box
            // comparer.
            return new TableHeaderPresenter(PropTypeFlags.ALL, BoxItemComparer.Instance);
        }
    }
}
