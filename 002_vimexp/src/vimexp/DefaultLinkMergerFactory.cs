/*
 * Supplies a link merger for an export treated as one model: every tag is accepted, the first
 * stored model entry is the match, and nothing beyond the base class's work is done to the link.
 */
using System.Linq;
using vim;

namespace vimexp
{
    public class DefaultLinkMergerFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new DefaultLinkMerger(data);
        }
    }

    
    public class DefaultLinkMerger : LinkMergerBase
    {
        public DefaultLinkMerger(CadMergeData data) : base(data)
        {
        }

        protected override bool IsValidModel(CadModelMergeData origModelData)
        {
            return true;
        }

        protected override string GetModelName(CadModelMergeData md) => "single model";

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelMergeData)
        {
            var mergeData = MergeData;
            if (mergeData == null)
                return null;

            // The tag is not consulted; when merge data exists the first entry is returned, and
            // First throws if models is empty.
            return mergeData.models.First();
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
            
        }
    }
}
