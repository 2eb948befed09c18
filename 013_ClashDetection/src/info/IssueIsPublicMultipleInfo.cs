/*
 * Handles the public flag across a multi-issue selection. IsSameFileds finds the common value, the
 * view shows Yes or No together with a multiple flag, and the bool editor is seeded with the
 * pending change. The pending value is stored in changedValue by the base's SaveChanges.
 * InnerApply writes that value to each issue through SetAccess.
 */
using aux;
using RTL;
using vim;

namespace info
{
	using Marker = vim.Marker;
	public class IssueIsPublicMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
	{
		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
		{
			get { return ge.publicTextController; }
		}

		public IssueIsPublicMultipleInfo (IssuesHolder issues)
			: base (issues, Marker.Field.Visibility, Marker.OP.EditVisibility)
		{
		}

		#region ISingleEditableInfoField<bool> implementation 

		public void SetIsPublic (RefNullable<bool> value)
		{
			ReturnFromEditHandler(value);
		}

		protected override InfoFieldsApplyOrder GetApplyOrder ()
		{
			return InfoFieldsApplyOrder.VISIBILITY;
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData ()
		{
			RefNullable<bool> totalValue;
			bool IsMultiple;
			GetCurrentValue(out totalValue, out IsMultiple);
			
			// Null and false both show No. With mixed values GetCurrentValue returns null, so the
			// text is No and only the IsMultiple argument marks the mix.
			string viewText = (totalValue != null && totalValue.Value) ? UserText.Yes : UserText.No;
			return new MarkerInfoCommonField.RefreshData (GetBaseEditData (), viewText, IsMultiple, false);
		}

		protected override GUIMarkerEditBool.RefreshData GetEditData ()
		{
			return new GUIMarkerEditBool.RefreshData
			{
				caption = UserText.Public, 
				refvalue = changedValue ?? null,
				OnReturn = ReturnFromEditHandler
			};
		}

		protected override bool IsSameFileds (IssuesHolder issues, out RefNullable<bool> sameData)
		{
			sameData = null;
			bool sameVal;
			// Compares each issue's IsPublic result. For example, true and true give sameVal true
			// and a non-null sameData, while true and false leave sameData null.
			bool sameFields = aux.ListUtil.IsSameFields (issues.list, (s) => MarkersHelper.IsPublic (s.data), (val1, val2) => val1 == val2, out sameVal);
			if (sameFields)
				sameData = new RefNullable<bool> (sameVal);
			return sameFields;
		}

		protected override void OpenEdit (GUIMarkerEditBool.RefreshData editData)
		{
			ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData)
			                   );
		}

		#endregion
	
		#region implemented abstract members of IssueMultipleEditableInfo

		protected override void InnerApply (MarkerComponent issue)
		{
			// With no pending edit, the issue is left untouched. applyImmediately comes from the
			// base, where it starts as false.
			if (changedValue != null)
				MarkersHelper.SetAccess (issue.data, changedValue.Value, applyImmediately);
		}

		#endregion
	}
}
