/*
 * Loads one file from any of three source-specific record types, with one overload for each.
 */
namespace cde.multioperations
{
    public interface IMultiOperationFileLoader
    {
        void Load(amazon.lib.Box.ItemShort fileItem);
        void Load(amazon.lib.Procore.File procoreFile);
        void Load(amazon.lib.Forge.ItemInfo forgeFile);
    }
}
