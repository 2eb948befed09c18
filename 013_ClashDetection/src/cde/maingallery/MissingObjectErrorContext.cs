/*
 * Error context for a folder that could not be found or accessed, offering a plain retry that
 * raises OnRetryRequested through the base handler.
 */
using aux;

namespace cde.maingallery
{
    public class MissingObjectErrorContext : BaseErrorContext
    {
        public MissingObjectErrorContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null) : base(headerPresenter, pathSource) { }

        protected override string GetActionBtnMessage()
        {
            return UserText.Retry;
        }

        protected override string GetErrorMessage()
        {
            return UserText.CDEFolderNotFound;
        }
    }
}
