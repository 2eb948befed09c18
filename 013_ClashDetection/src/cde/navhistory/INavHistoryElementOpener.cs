/*
 * Reopens history entries as either the home folder or the main gallery.
 */
using cde.homefolder;
using cde.maingallery;

namespace cde.navhistory
{
    public interface INavHistoryElementOpener
    {
        void ShowHomeFolder(HomeOpenData openData);
        void ShowMainGallery(BaseOpenData openData);
    }
}
