/*
 * Drives what the main gallery shows. Each LoadFrom builds a service-specific items loader and
 * shows the context its Load returns, then waits for the result. On success it swaps in the items
 * context and hands it to the multi-operation connection and the file opener handlers; on failure
 * it swaps in an error context whose retry raises OnRefreshRequested. Each switch through
 * SetContext disposes the previous context, and after a load starts or finishes the new context is
 * also passed to the path source handlers. Only one loader is listened to at a time.
 */
using amazon.lib;
using cde.homefolder;
using cde.multioperations;
using cde.treetrace;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;

namespace cde.maingallery
{
    public class MainGalleryContextController : IMainGalleryItemsLoader
    {
        private List<IPathSourceProviderChangeHandler> pathSourceProviderHandlers;
        private List<IFileOpenerFacadeChangeHandler> fileOpenerFacadeHandlers;
        private MainGalleryModeView view;

        private IMainGalleryContext currentContext;
        private IItemsLoader currentLoader;
        /// <summary>
        /// Set only after a load error; any context switch resets it, so
        /// TryHandleErrorActionRequest does nothing outside an error state.
        /// </summary>
        private IActionHandler errorHandler;
        private MultiOperationItemsContextConnection multiOperationHandler;
        private SearchConnection searchConnection;

        public event Action OnRefreshRequested;

        public MainGalleryContextController(MultiOperationsController multiOperations, List<IPathSourceProviderChangeHandler> pathSourceProviderHandlers, List<IFileOpenerFacadeChangeHandler> fileOpenerFacadeHandlers)
        {
            currentContext = new HiddenContext();
            searchConnection = new SearchConnection();
            multiOperationHandler = new MultiOperationItemsContextConnection(multiOperations);
            this.pathSourceProviderHandlers = pathSourceProviderHandlers;
            this.fileOpenerFacadeHandlers = fileOpenerFacadeHandlers;
        }

        public void TryHandleErrorActionRequest()
        {
            errorHandler?.HandleActionRequested();
        }

        public void TryHandleMultiOperationChanges()
        {
            multiOperationHandler.HandleMultiOperationChanges();
        }

        void IMainGalleryItemsLoader.LoadFrom(BoxOpenData openData)
        {
            SetCurrentLoader(new BoxItemsLoader(openData.FolderId, openData), openData.SearchData);
        }

        void IMainGalleryItemsLoader.LoadFrom(ProcoreOpenData openData)
        {
            SetCurrentLoader(new ProcoreItemsLoader(openData.FolderId, openData), openData.SearchData);
        }

        void IMainGalleryItemsLoader.LoadFrom(ForgeOpenData openData)
        {
            SetCurrentLoader(new ForgeItemsLoader(openData.FolderId, openData.FolderTitle, openData), openData.SearchData);
        }

        public void SetView(MainGalleryModeView view)
        {
            // Detaching the view drops the pending loader and shows a hidden context. This happens
            // while the old view is still assigned, so the hidden context is shown in the view
            // being released.
            if (view == null)
            {
                if (currentLoader != null)
                {
                    currentLoader.OnSuccess -= HandleLoadSuccess;
                    currentLoader.OnError -= HandleLoadError;
                }
                currentLoader = null;
                SetContext(new HiddenContext());
            }

            this.view = view;
            multiOperationHandler.SetView(view);
            searchConnection.SetView(view);
        }

        private void SetContext(IMainGalleryContext context)
        {
            // Disposing the old context first clears an error context's retry subscribers, so a
            // stale error cannot request a refresh.
            currentContext?.Dispose();

            currentContext = context;
            if (view != null)
                currentContext.ShowIn(view);

            multiOperationHandler.HandleContextActivated(context);

            // Cleared on every switch; HandleLoadError sets it again after the switch.
            errorHandler = default;
        }

        private void SetCurrentLoader(IItemsLoader loader, SearchParams searchData)
        {
            // Unsubscribing the previous loader keeps a late result from it from replacing the
            // newer context.
            if (currentLoader != null)
            {
                currentLoader.OnSuccess -= HandleLoadSuccess;
                currentLoader.OnError -= HandleLoadError;
            }

            currentLoader = loader;
            searchConnection.SetSearchData(searchData);

            if (loader != null)
            {
                loader.OnSuccess += HandleLoadSuccess;
                loader.OnError += HandleLoadError;

                // The context returned by Load is shown right away and is replaced when the loader
                // reports success or error.
                var context = loader.Load();
                SetContext(context);

                PassPathSourceProviderToHandlers(context);
            }
        }

        private void PassPathSourceProviderToHandlers(IPathSourceProvider provider)
        {
            if (pathSourceProviderHandlers != null)
            {
                foreach (IPathSourceProviderChangeHandler handler in pathSourceProviderHandlers)
                    handler.SetPathSourceProvider(provider);
            }
        }

        private void PassFileOpenerFacadeToHandlers(IFileOpenerFacade facade)
        {
            if (fileOpenerFacadeHandlers != null)
            {
                foreach (IFileOpenerFacadeChangeHandler handler in fileOpenerFacadeHandlers)
                    handler.SetFileOpenerFacade(facade);
            }
        }

        private void HandleLoadSuccess(IItemsContext context)
        {
            HandleLoadFinish(context, context);
            multiOperationHandler.SetCurrentItemsContext(context);
            PassFileOpenerFacadeToHandlers(context);
        }

        private void HandleLoadError(BaseErrorContext context)
        {
            HandleLoadFinish(context, context);
            // Subscribed after the switch, because the switch disposes only the previous context.
            // The errorHandler assignment must follow HandleLoadFinish, since SetContext resets
            // it.
            context.OnRetryRequested += DispatchRefreshRequested;
            errorHandler = context;
        }

        private void HandleLoadFinish(IMainGalleryContext context, IPathSourceProvider psProvider)
        {
            // Passing null detaches the finished loader and also pushes null search data to the
            // view.
            SetCurrentLoader(default, default);
            SetContext(context);

            PassPathSourceProviderToHandlers(psProvider);
        }

        private void DispatchRefreshRequested()
        {
            OnRefreshRequested?.Invoke();
        }
    }
}
