/*
 * Issue event handlers: one for Procore attach-state change requests and failures, one extending
 * field-change handling with comment-added and read events.
 */
namespace info {
	public interface IRespondToIssueProcoreChangeRequest {
		void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker);
		void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, amazon.lib.ResultInfo result);
	}
	public interface IRespondToIssueTagsTeamChanges : IRespondToIssueFieldChange{
		void HandleMarkerCommentsAdded(MarkerComponent marker);
		void HandleCommentsReaded(MarkerComponent comp);
		void HandleMarkerReaded(MarkerComponent comp);
	}
}
