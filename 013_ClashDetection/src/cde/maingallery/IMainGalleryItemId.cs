/*
 * Item id contract with one IsThis overload per concrete item model, chosen by the argument's
 * compile-time type, plus comparison between ids.
 */
namespace cde.maingallery
{
    public interface IMainGalleryItemId
    {
        bool IsThis(BoxItemModel model);
        bool IsThis(ProcoreFileModel model);
        bool IsThis(ProcoreFolderModel model);
        bool IsThis(ForgeFileModel model);
        bool IsThis(ForgeFolderModel model);
        bool IsSame(IMainGalleryItemId other);
    }
}
