/*
 * Edits priority across a multi-issue selection. The view reads the pending or common value
 * through GetCurrentValue, and the editor is seeded with the pending change only. IsSameFileds
 * compares every issue's Priority to find a common value. InnerApply writes the pending priority
 * to each issue, and the field reports PRIORITY as its apply order.
 */
using RefNullable = RefNullable<vim.Marker.PriorityEnum>;
using aux;
using vim;

namespace info
{
	using Marker = vim.Marker;
	public class IssuePriorityMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable>
	{
		
		public IssuePriorityMultipleInfo (IssuesHolder issues)
			: base (issues, Marker.Field.Priority, Marker.OP.EditPriority)
		{
		}

		#region ISingleEditableInfoField<int> implementation 

		public void SetPriority (RefNullable priority)
		{
			ReturnFromEditHandler(priority);
		}

		protected override InfoFieldsApplyOrder GetApplyOrder ()
		{
			return InfoFieldsApplyOrder.PRIORITY;
		}

		protected override MarkerInfoPriority.RefreshData GetViewData ()
		{
			RefNullable totalValue;
			bool IsMultiple;
			GetCurrentValue(out totalValue, out IsMultiple);
			// priorityEnum is null when the issues differ or the list is empty, and IsMultiple is
			// true in both cases.
			return new MarkerInfoPriority.RefreshData {
				priorityEnum = totalValue,
				isInherited = isInherited,
				IsMultiple = IsMultiple,
				baseData = GetBaseEditData()
			};
		}

		#endregion

		#region implemented abstract members of IssueMultipleInfoWithEditBase

		protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller
		{
			get  {
				return ge.priorityFieldController;
			}
		}
		#endregion

		#region implemented abstract members of IssueMultipleInfoWithEditBase

		protected override GUIMarkerEditPriority.RefreshData GetEditData ()
		{
			// Seeded with the pending value only, so with no edit yet the editor opens with no
			// selection even when every issue shares one priority.
			return new GUIMarkerEditPriority.RefreshData {
				canSelectNone = canSelectNoneOnEdit,
				toSelect = changedValue ?? null,
				OnReturn = ReturnFromEditHandler
			};
		}

		protected override bool IsSameFileds (IssuesHolder issues, out RefNullable sameData)
		{
			sameData = null;
			vim.Marker.PriorityEnum sameVal;
			// Two issues with the same priority give a common value, while two different
			// priorities leave sameData null.
			bool sameFields = ListUtil.IsSameFields (issues.list, (s) => s.data.Priority, (val1, val2) => val1 == val2, out sameVal);
			if (sameFields)
				sameData = new RefNullable (sameVal);
			return sameFields;
		}
		#endregion

		protected override void OpenEdit (GUIMarkerEditPriority.RefreshData editData)
		{
			ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData)
			                       );
		}

		#region implemented abstract members of IssueMultipleInfoWithEditBase

		protected override void InnerApply (MarkerComponent issue)
		{
			// Passes the base applyImmediately flag rather than a fixed value.
			if (changedValue != null)
				MarkersHelper.ChangePriority (issue.data, changedValue.Value, applyImmediately);
		}

		#endregion
	}
}
