/*
 * Single-method contract that produces a selection storage item from a provider's current data.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }
}
