/*
 * Base for single-value fields whose value is a reference type, so null means no value.
 * RefreshData takes the value from the action data or its defaults through the subclass and
 * records whether the action sets this field itself. Edits are passed up through
 * OnChangeValueRequested, and the value changes only on the next RefreshData.
 */
using System;
using info;
using Evvirel.Clashes;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public abstract class CreateIssueSingleFieldController<DATA, VIEW_DATA, VIEW> : CreateIssueFieldController<VIEW_DATA, VIEW>
		where DATA : class where VIEW : class, IRefreshableBy<VIEW_DATA>, IClearable
	{
		protected DATA value { get; private set; }
		protected abstract SClashesTestIssueAutomation.Field Field { get; }
		public event Action<DATA> OnChangeValueRequested;
		private bool isInheritedValue;

		protected abstract DATA GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData);

		public override void RefreshData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, bool isViewOnly)
		{
			base.RefreshData(data, defaultData, isViewOnly);
			this.value = GetValueFromData(data, defaultData);
			// Inherited when there is no data or the data does not set this field. For example,
			// data without a Priority entry marks the priority as inherited.
			isInheritedValue = data == null || !data.IsExist(Field);
			this.RefreshView();
		}

		public override void Clear()
		{
			this.value = null;
			this.isInheritedValue = false;
			this.RefreshView();
		}

		protected bool CheckIsInherited()
		{
			// A null value is never reported as inherited, even when the field is not set in data.
			var isInherited = this.value != null && this.isInheritedValue;
			return isInherited;
		}

		protected void ApplyEditResult(DATA newValue)
		{
			// The value is not changed here; the owner has to call RefreshData to show the edit.
			this.OnChangeValueRequested?.Invoke(newValue);
		}
	}
}
