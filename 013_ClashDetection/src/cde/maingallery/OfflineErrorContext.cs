/*
 * Error context shown when there is no internet connection; its button retries the load through
 * the base handler's OnRetryRequested event.
 */
using aux;

namespace cde.maingallery
{
    public class OfflineErrorContext : BaseErrorContext
    {
        public OfflineErrorContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null) : base(headerPresenter, pathSource) { }

        protected override string GetActionBtnMessage()
        {
            return UserText.Retry;
        }

        protected override string GetErrorMessage()
        {
            return UserText.NoInternetConnection;
        }
    }
}
