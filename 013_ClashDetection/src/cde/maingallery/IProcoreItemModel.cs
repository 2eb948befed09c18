/*
 * Gallery item model adding a nullable modification date and a nullable numeric parent id.
 */
namespace cde.maingallery
{
    public interface IProcoreItemModel : IMainGalleryItemModel
    {
        System.Nullable<System.DateTime> ModificationDate { get; }
        System.Nullable<long> ParentId { get; }
    }
}
