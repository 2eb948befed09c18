/*
 * Opens a file target, optionally as a document; a second contract swaps the opener in use.
 */
namespace cde.maingallery
{
    public interface IFileOpenerFacade
    {
        void TryOpen(FileOpener.TargetData target, bool openAsDoc);
    }
    public interface IFileOpenerFacadeChangeHandler
    {
        void SetFileOpenerFacade(IFileOpenerFacade facade);
    }
}
