/*
 * Exposes the name item and property item that a gallery table uses.
 */
namespace cde.maingallery
{
    public interface IMainGalleryTablePrefabs
    {
        MainGalleryNameItem Name { get; }
        MainGalleryPropertyItem Prop { get; }
    }
}
