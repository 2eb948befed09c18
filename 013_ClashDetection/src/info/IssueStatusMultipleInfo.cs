/*
 * Edits the status of several issues at once. The view takes the current value and a multiple flag
 * from the base class, and the edit dialog offers Closed when at least one issue in the holder can
 * be closed. On apply, a Closed request is refused for each issue that cannot be closed, while
 * other statuses only face the base checks. The change goes through MarkersHelper.ChangeStatus
 * with the base class's applyImmediately flag.
 */
using aux;
using static vim.Marker;

namespace info
{
	public class IssueStatusMultipleInfo : IssueMultipleEditableInfoNullable<
		MarkerInfoStatus.RefreshData, GUIMarkerEditStatus.RefreshData, RefNullable<StatusEnum>>
	{
		public IssueStatusMultipleInfo(IssuesHolder issues)
			: base(issues, Field.Status, OP.EditStatus)
		{
		}

		protected override InfoFieldsApplyOrder GetApplyOrder() => InfoFieldsApplyOrder.STATUS;

		protected override MarkerInfoStatus.RefreshData GetViewData()
		{
			GetCurrentValue(out RefNullable<StatusEnum> statusEnum, out bool isMultiple);

			return new MarkerInfoStatus.RefreshData
			{
				statusEnum = statusEnum,
				isInherited = this.isInherited,
				IsMultiple = isMultiple,
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerInfoStatus.RefreshData> Controller => ge.statusFieldController;

		protected override GUIMarkerEditStatus.RefreshData GetEditData()
		{
			return new GUIMarkerEditStatus.RefreshData
			{
				canClose = issues.list.Exists(m => MarkersHelper.CanCloseIssue(m.data)),
				canSelectNone = this.canSelectNoneOnEdit,
				toSelect = this.changedValue ?? null,
				OnReturn = ReturnFromEditHandler
			};
		}
		protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<StatusEnum> sameData)
		{
			sameData = null;
			// Statuses are compared with ==. For example, two issues both Closed give true and
			// sameData wrapping Closed, while any mismatch leaves sameData null.
			bool isSame = ListUtil.IsSameFields(issues.list, s => s.data.Status, (val1, val2) => val1 == val2, out StatusEnum sameStatus);
			if (isSame)
				sameData = new RefNullable<StatusEnum>(sameStatus);
			return isSame;
		}

		protected override void OpenEdit(GUIMarkerEditStatus.RefreshData editData)
		{
			ge.ShowStatusEditInfo(new BaseGenericDataProvider<GUIMarkerEditStatus.RefreshData>(editData));
		}

		public override bool CanApplyChangesTo(MarkerComponent issue)
		{
			if (!base.CanApplyChangesTo(issue))
				return false;

			// A null changedValue means no status was picked, so only the base checks decide.
			if (changedValue != null)
			{
				bool isCloseRequest = changedValue.Value == StatusEnum.Closed;
				if (isCloseRequest && !MarkersHelper.CanCloseIssue(issue.data))
					return false;
			}

			return true;
		}

		protected override void InnerApply(MarkerComponent issue)
		{
			// Nothing is written when no status was picked.
			if (changedValue != null)
				MarkersHelper.ChangeStatus(issue.data, changedValue.Value, applyImmediately);
		}
	}
}
