/*
 * Derives from vMaterialLinker without adding or overriding any members.
 */
using vim.Vimexp2;

namespace Evvirel
{
    public class MaterialLinker : vMaterialLinker
    {
    }
}
