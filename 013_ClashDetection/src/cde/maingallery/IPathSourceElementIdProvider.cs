/*
 * Generic visitor over path source elements: each element kind maps to an id of type T.
 */
namespace cde.maingallery
{
    public interface IPathSourceElementIdProvider<T>
    {
        T TryGetId(PathSource.ErrorElement errorElement);
        T TryGetId(PathSource.BoxElement boxElement);
        T TryGetId(PathSource.ForgeElement forgeElement);
        T TryGetId(PathSource.ProcoreElement procoreElement);
    }
}
