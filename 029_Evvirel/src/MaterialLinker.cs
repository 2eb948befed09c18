/*
 * Exposes vMaterialLinker under this namespace without adding behavior.
 */
using vim.Vimexp2;

namespace Evvirel
{
    public class MaterialLinker : vMaterialLinker
    {
        public MaterialLinker()
        {
        }

    }
}
