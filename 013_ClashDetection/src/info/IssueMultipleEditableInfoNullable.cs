/*
 * Adds a nullable pending value to multi-issue fields: changedValue null means no edit, and any
 * other value is the edit to apply. GetCurrentValue merges that pending value with the common
 * stored value that the subclass's IsSameFileds finds.
 */
using vim;

namespace info
{
	public abstract class IssueMultipleEditableInfoNullable<DATA, EDIT_DATA, EDITED_DATA> : IssueMultipleEditableInfo<DATA, EDIT_DATA, EDITED_DATA>
		where EDITED_DATA : class
	{
		protected EDITED_DATA changedValue;

		#region IIssueInfoChangableField implementation

		protected abstract bool IsSameFileds (IssuesHolder issues, out EDITED_DATA sameData);

		protected IssueMultipleEditableInfoNullable (IssuesHolder issues, vim.Marker.Field field, vim.Marker.OP operation)
			: this (issues, field, new IssueMultipleInfoAccessChecker (issues, GlobalObservers.isChangeOperationsEnabled, operation))
		{
		}

		protected IssueMultipleEditableInfoNullable (IssuesHolder issues, vim.Marker.Field field, IIssueFieldAccesChecker accessChecker)
			: base (issues, field, accessChecker)
		{
		}
		
		#region implemented abstract members of CommonMultiEditableInfo

		public override bool HasChanges ()
		{
			return changedValue != null;
		}

		protected override bool ShowSelectionBackground ()
		{
			return HasChanges();
		}

		/// <summary>
		/// With an empty list, totalValue is null and IsMultiple is true. A pending edit wins and
		/// gives IsMultiple false. With no edit and all issues equal, totalValue is that value.
		/// When issues differ, totalValue is null and IsMultiple is true.
		/// </summary>
		protected void GetCurrentValue (out EDITED_DATA totalValue, out bool IsMultiple)
		{
			totalValue = default(EDITED_DATA);
			if (issues.list.Count == 0) {
				IsMultiple = true;
				return;
			}

			bool oneValue = true;
			if (changedValue != null)
				totalValue = (EDITED_DATA)changedValue;
			else {
				EDITED_DATA sameData;
				oneValue = IsSameFileds (issues, out sameData);
				if (oneValue)
					totalValue = sameData;
			}
			IsMultiple = !oneValue;
			if (IsMultiple)
				totalValue = default(EDITED_DATA);
		}

		#endregion

		#endregion

		#region EditableField implementation

		/// <summary>
		/// Only records the value; markers are written through ApplyTo and InnerApply.
		/// </summary>
		protected override void SaveChanges (EDITED_DATA editedData)
		{
			changedValue = editedData;
		}

		#endregion
	}
}
