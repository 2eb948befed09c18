/*
 * Adds no members; all behaviour comes from vMaterialLinker.
 */
using FbxWrapper;
using vim;
using vim.Vimexp2;
using vimexp;

namespace ImportFBX
{
    public class Mat_Linker : vMaterialLinker
    {
    }
}
