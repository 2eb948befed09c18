/*
 * Contracts for home folder items and their ids, built for double dispatch. An id answers IsThis
 * for each concrete item model type. An item opens, detaches or shows itself through the opener,
 * detacher or view it is given.
 */
namespace cde.homefolder
{
    public interface IHomeFolderItemId
    {
        bool IsThis(HomeFolderBoxItemModel model);
        bool IsThis(HomeFolderProcoreItemModel model);
        bool IsThis(HomeFolderForgeItemModel model);
        bool IsSame(IHomeFolderItemId other);
    }

    public interface IHomeFolderItemModel
    {

        string Title { get; }
        string IntegrationTitle { get; }

        void Open(HomeFolderItemOpener opener);
        void Detach(HomeFolderItemDetacher detacher);
        void ShowIn(HomeFolderItem view);

        bool IsThis(IHomeFolderItemId id);
    }
}
