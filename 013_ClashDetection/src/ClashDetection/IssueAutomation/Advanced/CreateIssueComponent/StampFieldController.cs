/*
 * Handles the stamp field, whose value is a stamp abbreviation taken from the action data or its
 * defaults. A non-empty abbreviation that is not among the project's stamps gets a warning.
 * Editing opens a picker filled with the stamp service's list. If that list is empty, a trace
 * warning is written and no popup opens, so the field stays out of editing mode. Applying sends
 * the chosen abbreviation upward.
 */
using aux;
using info;
using ui6;
using SAdvancedAutomationActionCreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue;
using SClashesTestIssueAutomation = Evvirel.Clashes.SClashesTestIssueAutomation;

namespace ClashDetection.IssueAutomation.Advanced.CreateIssueComponent
{
	public class StampFieldController : CreateIssueSingleFieldController<string, StampEditableInfo.RefreshData, StampEditableInfo>
	{
		protected override SClashesTestIssueAutomation.Field Field => SClashesTestIssueAutomation.Field.Stamp;

		private StampEditController editController;

		public void SetView(StampEditableInfo view, StampEditController editController)
		{
			SetView(view);
			this.editController = editController;
		}

		public override void ReleaseView()
		{
			base.ReleaseView();
			this.editController = null;
		}

		protected override string GetValueFromData(SAdvancedAutomationActionCreateIssue data, SAdvancedAutomationActionCreateIssue defaultData) =>
			IssueAutomationHelper.GetStampAbbr(data, defaultData);

		protected override StampEditableInfo.RefreshData GetViewData()
		{
			var abr = value;
			string warningMessage = null;
			// Empty abbreviations skip the lookup. A non-empty one such as "AB" that is not found
			// becomes the stamp-missing text with "\"AB\"" filled in.
			if (!string.IsNullOrEmpty(abr) && !LSingleton<Stamps>.Instance.IsExistsAbreviation(abr))
			{
				warningMessage = string.Format(UserText.ClashDetection_StampMissing, $"\"{abr}\"");
			}
			var baseData = GetBaseData(warningMessage);
			// The mode depends only on whether an abbreviation is set, not on whether the stamp
			// exists.
			var baseMode = BaseMultiModeEditableInfo.GetModeFor(!string.IsNullOrEmpty(abr), false);
			var isInherited = CheckIsInherited();

			return new StampEditableInfo.RefreshData(baseData, abr, baseMode, isInherited);
		}

		protected override bool TryOpenEditView()
		{
			var options = StampSelectableData.GetListFromService();
			StampSelectableData selectedOption = null;
			var abr = value;
			if (!string.IsNullOrEmpty(abr))
			{
				// The current abbreviation is matched against the options so the picker opens with
				// it selected.
				selectedOption = StampSelectableData.TryFindOrAddInCollection(abr, options);
			}

			// Returning false keeps the base class's editing flag false, so the view is not
			// redrawn in an editing state.
			if (options.Count == 0)
			{
				aux.Trace.Warning(UserText.ThisProjectHasNoStampTemplates);
				return false;
			}
			return editController.TryOpenEdit(options, selectedOption, view.EditBtnTransform, EditController_OnComplete);
		}
		private void EditController_OnComplete(bool isApplyChanges, StampSelectableData newValue)
		{
			if (isApplyChanges)
			{
				// A null selection sends a null abbreviation upward.
				this.ApplyEditResult(newValue?.Abr);
			}
			this.HandleEditViewClosed();
		}
	}
}
