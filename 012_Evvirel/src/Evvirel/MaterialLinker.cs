/*
 * Subclasses vMaterialLinker with a parameterless constructor that calls the base constructor.
 */
using amazon.lib;

using vim;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    internal class MaterialLinker : vMaterialLinker
    {
        public MaterialLinker() : base() { }
    }
}
