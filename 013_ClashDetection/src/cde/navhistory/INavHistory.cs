/*
 * Back and forward navigation, with flags telling whether each move is possible.
 */
namespace cde.navhistory
{
    public interface INavHistory
    {
        bool CanGoBack { get; }
        bool CanGoForward { get; }

        void GoBack();
        void GoForward();
    }
}
