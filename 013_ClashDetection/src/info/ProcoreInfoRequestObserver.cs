/*
 * Bridges the static attach-state events of IssueAttachHelper to the handler given at
 * construction, passing the marker and the failure result through unchanged. Subscribe starts
 * forwarding and UnSubscribe stops it. Because the events are static, the observer and its handler
 * stay referenced until UnSubscribe runs.
 */
using static ProcoreHelper;

namespace info
{
    public class ProcoreInfoRequestObserver
    {
        private IRespondToIssueProcoreTagsTeamsChanges handler;

        public ProcoreInfoRequestObserver(IRespondToIssueProcoreTagsTeamsChanges handler)
        {
            this.handler = handler;
        }

        public void Subscribe()
        {
            // Removing first makes repeated Subscribe calls register each handler once rather than
            // twice.
            UnSubscribe();
            IssueAttachHelper.OnIssueAttachStateRequestedToChange += HandleProcoreAttachStateRequestedToChange;
            IssueAttachHelper.OnIssueAttachStateFailedToChange += HandleProcoreAttachStateFailedToChange;
        }

        private void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
        {
            handler.HandleProcoreAttachStateRequestedToChange(marker);
        }

        private void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, amazon.lib.ResultInfo result)
        {
            handler.HandleProcoreAttachStateFailedToChange(marker, result);
        }

        public void UnSubscribe()
        {
            IssueAttachHelper.OnIssueAttachStateRequestedToChange -= HandleProcoreAttachStateRequestedToChange;
            IssueAttachHelper.OnIssueAttachStateFailedToChange -= HandleProcoreAttachStateFailedToChange;
        }
    }
}
