/*
 * Exposes the current sort property and direction, and toggles sorting by a property.
 */
namespace cde.maingallery
{
    public interface IMainGalleryItemComparer
    {
        PropTypeFlags SortingProp { get; }
        bool IsAscending { get;  }
        void ToggleSorting(PropTypeFlags prop);
    }
}
