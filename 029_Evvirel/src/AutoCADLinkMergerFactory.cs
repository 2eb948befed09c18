/*
 * Supplies AutoCADLinkMerger instances through the ILinkMergerFactory interface.
 */
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class AutoCADLinkMergerFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data) => new AutoCADLinkMerger(data);
    }
}
