// New in the build: written from its callers (ClashesAPI.ClashesTestResult.2: the issue-status checks set
// changed; the lost-issues pass carries its progress in it and flushes when changed).
namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        public sealed partial class ClashesTestResult
        {
            /// <summary>
            /// What a pass over the tracker's issues records: whether it changed a clash or group that
            /// must be flushed, and the progress of the run it belongs to.
            /// </summary>
            internal struct IssueStatusLog
            {
                public ProgressData progress;
                public bool changed;
            }
        }
    }
}
