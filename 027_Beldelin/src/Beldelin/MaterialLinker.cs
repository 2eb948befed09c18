/*
 * Subclasses vMaterialLinker without adding members; its constructor is empty.
 */
using vimexp;

namespace Beldelin
{
    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker()
        {
        }
    }
}
