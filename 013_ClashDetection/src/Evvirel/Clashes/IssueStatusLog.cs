// New in the build: written from its callers (ClashesAPI.ClashesTestResult.ChangeIssues: the issue-status checks set
// changed; the lost-issues pass carries its progress in it and flushes when changed), and that pass's step for one
// lost issue (the sync preview counts such issues among those to close).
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

            /// <summary>
            /// An issue of this test whose clash or group is no longer in the result, and that is
            /// not closed, is closed automatically and counted among the closed issues.
            /// </summary>
            internal static void _logStatusLostInTracker(vim.Marker m, ref IssueStatusLog runLogger)
            {
                m.StatusExtend = vim.Marker.StatusExt.AutoClosed;
                vim.Marker.api.Change(m, vim.SMarkerOperation.Src.Regular);
                runLogger.progress.stats.closedIssuesCount++;
                runLogger.progress.stats.anyIssueStatusChanged = true;
            }
        }
    }
}
