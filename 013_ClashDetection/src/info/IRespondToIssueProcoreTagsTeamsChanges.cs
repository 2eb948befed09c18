// New in the build: written from its callers (the issue info controller forwards Procore attach
// requests, field changes and comment/read events to its current single or multi edit item).
namespace info {
	/// <summary>
	/// An issue info item that answers Procore attach requests and tag/team changes.
	/// </summary>
	public interface IRespondToIssueProcoreTagsTeamsChanges : IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges {
	}
}
