/*
 * Error context for network failures: the reason given by the factory is inserted into the network
 * error format text, and the button retries through the base handler.
 */
using aux;

namespace cde.maingallery
{
    public class NetworkErrorContext : BaseErrorContext
    {
        private string reason;

        public NetworkErrorContext(TableHeaderPresenter headerPresenter, string reason, PathSource pathSource = null) : base(headerPresenter, pathSource)
        {
            this.reason = reason;
        }

        protected override string GetActionBtnMessage()
        {
            return UserText.Retry;
        }

        protected override string GetErrorMessage()
        {
            return string.Format(UserText.NetworkErrorFormat, reason);
        }
    }
}
