/*
 * Creates a NavisworksLinkMerger for each merge-data set it is given.
 */
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class NavisworksLinkMergeFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data) => new NavisworksLinkMerger(data);
    }
}
