// New in the build: written from its callers (ClashesAPI.9's RunTestOperation fills the scope of one test run:
// the metadata context it prepared, and the stored clashes keyed as the run identifies a found pair).
using System.Collections.Generic;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult
        {
            internal sealed partial class RunTestScope
            {
                internal MetadataContext context;
                internal Dictionary<ClashSorted, Clash> mapByEvvirelId;
            }
        }
    }
}
