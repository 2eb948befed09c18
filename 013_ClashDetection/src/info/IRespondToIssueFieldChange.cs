/*
 * Receives a batch of issue changes as one list per call.
 */
using System.Collections.Generic;
using static Markers2;

namespace info
{
	public interface IRespondToIssueFieldChange
	{
		void HandleFieldChanged(List<IssueChange> changes);
	}
}
