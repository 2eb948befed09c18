/*
 * Gallery item model with a nullable modification time and size, plus a string parent id.
 */
namespace cde.maingallery
{
    public interface IForgeItemModel : IMainGalleryItemModel
    {
        System.Nullable<System.DateTime> ContentModifiedAt { get; }
        System.Nullable<long> Size { get; }
        string ParentId { get; }
    }
}
