/*
 * Base for editable fields bound to a single issue. It builds an IssueInfoAccessChecker from the
 * marker and operation, keeps the issue, its marker and the Field it edits, and refreshes its view
 * data only when a change list touches that field of that issue.
 */
using System.Collections.Generic;
using static vim.Marker;
using static Markers2;

namespace info
{
	using Marker = vim.Marker;
	public abstract class IssueSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA> 
		: CommonSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA, IAccessChecker>, IRespondToIssueFieldChange
	{
		protected MarkerComponent issue;
		protected Marker marker;

		protected bool isInherited;

		private Field field;

		protected IssueSingleEditableInfo(MarkerComponent issue, Field field, OP operation)
			: base(new IssueInfoAccessChecker(issue.data, operation))
		{
			this.issue = issue;
			this.marker = issue.data;
			this.field = field;

			Init();
		}

		protected override bool HasDataForController()
		{
			return true;
		}

		void IRespondToIssueFieldChange.HandleFieldChanged(List<IssueChange> changes)
		{
			if (MarkersHelper.HasChange(changes, issue, field))
				RefreshViewData(true);
		}

		protected override bool ShowSelectionBackground()
		{
			return false;
		}
	}
}
