/*
 * Base for list-valued fields. The subclass splits the action data and its defaults into two
 * lists, which are stored and drawn. Edits are sent up unchanged through OnChangeValueRequested.
 * The controller does not store the new list itself; it waits for the owner to call RefreshData.
 */
using System;
using System.Collections.Generic;
using info;
using Evvirel.Clashes;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public abstract class CreateIssueMultiFieldController : CreateIssueFieldController<ListEditableInfo.RefreshData, ListEditableInfo>
	{
		protected List<string> mainList { get; private set; }
		protected List<string> inheritedList { get; private set; }
		public event Action<List<string>> OnChangeValueRequested;

		protected abstract void GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, out List<string> mainList, out List<string> inheritedList);


		public override void RefreshData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData, bool isViewOnly)
		{
			base.RefreshData(data, defaultData, isViewOnly);
			// Both lists come from the subclass; this class only stores them and redraws.
			GetValueFromData(data, defaultData, out var mainList, out var inheritedList);
			this.mainList = mainList;
			this.inheritedList = inheritedList;
			RefreshView();
		}

		public override void Clear()
		{
			// Both lists become null, so the subclass's GetViewData must handle null lists.
			this.mainList = null;
			this.inheritedList = null;
			this.RefreshView();
		}

		protected virtual void ApplyEditResult(List<string> newValue)
		{
			this.OnChangeValueRequested?.Invoke(newValue);
		}
	}
}
