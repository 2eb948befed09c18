/*
 * Builds path sources for the provider's own location and for each item type, with one
 * IProcoreItemModel overload covering that whole family; a second contract swaps the provider.
 */
namespace cde.maingallery
{
    public interface IPathSourceProvider
    {
        PathSource GetOwnPathSource();
        PathSource GetPathSourceForItem(BoxItemModel item);
        PathSource GetPathSourceForItem(IProcoreItemModel item);
        PathSource GetPathSourceForItem(ForgeFileModel item);
        PathSource GetPathSourceForItem(ForgeFolderModel item);
    }
    public interface IPathSourceProviderChangeHandler
    {
        void SetPathSourceProvider(IPathSourceProvider provider);
    }
}
