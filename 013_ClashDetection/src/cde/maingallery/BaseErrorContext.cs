/*
 * Builds and shows the error state of the main gallery: a static factory picks a concrete error
 * context from a load result, and subclasses supply the message and button text. ShowIn pushes
 * these to the view and registers the context as the view's path source provider. The view's
 * action button ends in HandleActionRequested, which by default raises OnRetryRequested for
 * whoever subscribed. Dispose drops those subscribers, so a replaced context can no longer trigger
 * a retry.
 */
using amazon.lib;
using System;
using loader;

namespace cde.maingallery
{
    public abstract class BaseErrorContext : IMainGalleryContext, IActionHandler, IPathSourceProvider
    {
        public event Action OnRetryRequested;

        private PathSource pathSource;
        private TableHeaderPresenter headerPresenter;

        protected abstract string GetErrorMessage();
        protected abstract string GetActionBtnMessage();

        /// <summary>
        /// Checks run in order and the first match wins. A project other than the loaded one is
        /// reported as unexpected before the result code is looked at; then come offline, then no
        /// access, then two raw codes that are treated as network errors, and anything else is
        /// unexpected. A null UserInfo is replaced before it reaches a context.
        /// </summary>
        public static BaseErrorContext GetGenericContextByResult(TableHeaderPresenter headerPresenter, ralveto.Project project, ResultInfo resultInfo, PathSource pathSource = null)
        {
            if (LoadedProject.Instance != project)
                return new UnexpectedErrorContext(headerPresenter, aux.UserText.CDELoadedFromWrongProject, pathSource);

            if (Helper.IsOfflineResult(resultInfo.res))
            {
                return new OfflineErrorContext(headerPresenter, pathSource);
            }
            else if (Helper.IsNoAccessResult(resultInfo.res))
            {
                return new MissingObjectErrorContext(headerPresenter, pathSource);
            }
            else if ((uint)resultInfo.res == 0xFFFFFFF2 || (uint)resultInfo.res == 0xFFFFFFFB)
            {
                return new NetworkErrorContext(headerPresenter, resultInfo.UserInfo != null ? resultInfo.UserInfo : "", pathSource);
            }
            else
            {
                return new UnexpectedErrorContext(headerPresenter, resultInfo.UserInfo != null ? resultInfo.UserInfo : "", pathSource);
            }
        }

        protected BaseErrorContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null)
        {
            this.pathSource = pathSource;
            this.headerPresenter = headerPresenter;
        }

        public void ShowIn(MainGalleryModeView view)
        {
            view.ShowError(headerPresenter, GetErrorMessage(), GetActionBtnMessage());
            view.SetTreeTraceDataProvider(this);
            view.SetSecondaryContextData(null, false);
        }

        public virtual void HandleActionRequested()
        {
            CallRetry();
        }

        protected void CallRetry()
        {
            OnRetryRequested?.Invoke();
        }

        public void Dispose()
        {
            OnRetryRequested = null;
        }

        public PathSource GetOwnPathSource()
        {
            return pathSource;
        }

        /// <summary>
        /// Every item overload ignores the item and answers with the context's own path source,
        /// which is null when none was passed to the constructor.
        /// </summary>
        public PathSource GetPathSourceForItem(BoxItemModel item)
        {
            return GetOwnPathSource();
        }

        public PathSource GetPathSourceForItem(IProcoreItemModel item)
        {
            return GetOwnPathSource();
        }

        public PathSource GetPathSourceForItem(ForgeFileModel item)
        {
            return GetOwnPathSource();
        }

        public PathSource GetPathSourceForItem(ForgeFolderModel item)
        {
            return GetOwnPathSource();
        }
    }
}
