/*
 * SelectionStorageItemLIILS is brought into scope from vim.SearchProto by the static using.
 */
using static vim.SearchProto;

namespace Evvirel.LIILS {
    public interface ISelectionStorageItemLIILSProvider {
        SelectionStorageItemLIILS Get();
    }
}
