/*
 * Produces a SelectionStorageItemLIILS on request through its single method.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }
}
