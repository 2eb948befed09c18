/*
 * Loads Forge folder data for the main gallery along one of four request paths. Load picks the
 * path from two things: whether a subfolder search with text is active, and whether a folder id is
 * set. Each path has its own callback, and each callback either builds its matching context type
 * and raises OnSuccess, or builds an error context and raises OnError. All callbacks share the
 * same success test: the issuing project must still be the loaded one and every returned holder
 * must be non-null. Load returns a LoadingContext immediately while the request runs.
 */
using System;
using static amazon.lib.Forge;
using embedded_viewer;
using cde.util;

namespace cde.maingallery
{
    public class ForgeItemsLoader : IItemsLoader
    {
        private string folderId;
        private string folderTitle;
        private SearchParams searchData;
        private PathSource pathSource;
        private IMainGalleryItemId itemToSelect;

        public event Action<IItemsContext> OnSuccess;
        public event Action<BaseErrorContext> OnError;

        public ForgeItemsLoader(string folderId, string folderTitle, BaseOpenData baseOpenData)
        {
            this.folderId = folderId;
            // A null title is replaced with the default project title; only the folder search
            // context reads it.
            this.folderTitle = folderTitle ?? ForgeHelper.ForgeProjectTitle;
            this.searchData = baseOpenData.SearchData;
            this.pathSource = baseOpenData.PathSource;
            this.itemToSelect = baseOpenData.ItemToSelect;
        }

        public LoadingContext Load()
        {          
            // A remote search runs only when searchData is set, its text is non-empty and
            // subfolders are included. A search without text or without subfolders takes the
            // browsing branch below, and searchData is still passed on to the context.
            if (searchData != null && !string.IsNullOrEmpty(searchData.ValueStr) && searchData.includeSubfolders)
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    // At the root there is no folder to search in, so the top folders are fetched
                    // and handed to a root search context.
                    ForgeHelper.RequestRootFolders(OnRootSearchRequestDone);
                }
                else
                {
                    // Searches below folderId for the text; the reply holds contents only.
                    ForgeHelper.RequestSearchInSubfolders(folderId, searchData.ValueStr, OnSearchRequestDone);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(folderId))
                {
                    // Root browsing fetches the same top folders as a root search but presents
                    // them as a shortcut context.
                    ForgeHelper.RequestRootFolders(OnRootFoldersRequestDone);
                }
                else
                {
                    // Fetches both the folder's info and its contents; the callback fails if
                    // either is missing.
                    ForgeHelper.RequestFolderInfoAndContents(folderId, OnFolderRequestDone);
                }
            }

            return new LoadingContext(CreateTableHeaderPresenter(), pathSource);
        }

        private void OnRootSearchRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, AnswerTopFolders foldersHolder)
        {
            // A response for a project that is no longer loaded is reported as an error, the same
            // as a missing answer.
            if (LoadedProject.Instance == project && foldersHolder != null)
            {
                ForgeRootSearchContext successContext = new ForgeRootSearchContext(foldersHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res), CreateTableHeaderPresenter(),
                    pathSource, searchData, itemToSelect);

                OnSuccess?.Invoke(successContext);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private void OnSearchRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, AnswerFolderContents contentsHolder)
        {
            if (LoadedProject.Instance == project && contentsHolder != null)
            {
                // folderId and folderTitle are passed in because this response carries contents
                // but no folder info.
                ForgeFolderSearchContext successContext = new ForgeFolderSearchContext(
                    folderId, folderTitle, contentsHolder, GalleryLoaderHelper.IsResultConsideredOffline(result.res),
                    CreateTableHeaderPresenter(), pathSource, searchData, itemToSelect);

                OnSuccess?.Invoke(successContext);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private void OnRootFoldersRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, AnswerTopFolders foldersHolder)
        {
            if (LoadedProject.Instance == project && foldersHolder != null)
            {
                ForgeShortcutContext successContext = new ForgeShortcutContext(foldersHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res), CreateTableHeaderPresenter(),
                    pathSource, searchData, itemToSelect);

                OnSuccess?.Invoke(successContext);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private void OnFolderRequestDone(ralveto.Project project, amazon.lib.ResultInfo result, AnswerFolderInfo infoHolder, AnswerFolderContents contentsHolder)
        {
            // Both holders must be present; if either is missing, the request counts as a failure.
            if (LoadedProject.Instance == project && infoHolder != null && contentsHolder != null)
            {
                ForgeFolderContext successContext = new ForgeFolderContext(infoHolder, contentsHolder,
                    GalleryLoaderHelper.IsResultConsideredOffline(result.res), CreateTableHeaderPresenter(),
                    pathSource, searchData, itemToSelect);

                OnSuccess?.Invoke(successContext);
            }
            else
            {
                OnError?.Invoke(GetErrorContext(project, result));
            }
        }

        private BaseErrorContext GetErrorContext(ralveto.Project project, amazon.lib.ResultInfo resultInfo)
        {
            // A missing login gets a Forge-specific logged-out context; all other results use the
            // generic context for the result.
            if (loader.Helper.IsNoLoginResult(resultInfo.res))
            {
                return new ForgeLoggedOutErrorContext(CreateTableHeaderPresenter(), pathSource);
            }
            else
            {
                return BaseErrorContext.GetGenericContextByResult(CreateTableHeaderPresenter(), project, resultInfo, pathSource);
            }
        }

        private TableHeaderPresenter CreateTableHeaderPresenter()
        {
            // A new presenter is made on each call, with all property columns and the Forge
            // comparer.
            return new TableHeaderPresenter(PropTypeFlags.ALL, ForgeItemComparer.Instance);
        }
    }
}
