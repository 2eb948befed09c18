/*
 * Shows and edits a stamp template's deadline, which is stored as a date offset. The view and the
 * edit data resolve the Deadline field from mainData and parentData with the same lambda. That
 * lambda turns a non-null DeadlineOffset into date data and a missing offset into null. The view
 * turns the result into a caption or an empty field. The editor starts from the resolved value and
 * always allows none, and the result is written back to mainData.
 */
using aux;

namespace info
{
	public class StampTemplateDeadlineSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditDateOffset.RefreshData, Date.DerivativeDateData>
	{
		public StampTemplateDeadlineSingleEditableInfo(vim.MarkerPreset mainData, vim.MarkerPreset parentData = null)
			: base(mainData, parentData)
		{
		
		}

		protected override MarkerInfoCommonField.RefreshData GetViewData()
		{
			bool isInherited;
			Date.DerivativeDateData dateData;
			// The lambda returns null for a preset without an offset, and that null drives the
			// EMPTY mode below.
			StampsHelper.GetTotalClassSingleValue<Date.DerivativeDateData>(vim.Marker.Field.Deadline, 
			                                                                                                 (p) => 
			                                                                                                 {
			                                                                                                 	vim.SDateOffset offset = p.DeadlineOffset;
																												return offset != null ? Date.DateDataHelper.GetDateData(offset) : null;
																												}, mainData, parentData, out dateData, out isInherited);
			// The caption is null exactly when dateData is null, which matches the EMPTY mode.
			string caption = dateData != null ? Date.DateDataHelper.GetCaption(dateData) : null;
			MarkerInfoCommonField.Mode mode = dateData != null ? MarkerInfoCommonField.Mode.NORMAL : MarkerInfoCommonField.Mode.EMPTY;
			return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), caption, mode, isInherited);
		}

		protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.deadlineFieldController;

		protected override GUIMarkerEditDateOffset.RefreshData GetEditData()
		{
			bool isInherited;
			Date.DerivativeDateData dateData;
			// Unlike most stamp fields here, the editor starts from the value resolved with
			// parentData, so an inherited deadline is preselected.
			StampsHelper.GetTotalClassSingleValue<Date.DerivativeDateData>(vim.Marker.Field.Deadline, 
			                                                                                                 (p) => 
			                                                                                                 {
			                                                                                                 	vim.SDateOffset offset = p.DeadlineOffset;
																												return offset != null ? Date.DateDataHelper.GetDateData(offset) : null;
																												}, mainData, parentData, out dateData, out isInherited);
			// canSelectNone is set to true directly, so clearing the deadline is always offered.
			return new GUIMarkerEditDateOffset.RefreshData(){
				dateData = dateData,
				canSelectNone = true,
				OnReturn = ReturnFromEditHandler,
			};
		}
		protected override void OpenEdit(GUIMarkerEditDateOffset.RefreshData editData)
		{
            ge.ShowDateOffsetEditInfo(new BaseGenericDataProvider<GUIMarkerEditDateOffset.RefreshData>(editData));
		}

		protected override void ApplyChanges(Date.DerivativeDateData editedData)
		{
			StampsHelper.ChangeStampDeadline(mainData, editedData);
		}
	}
}
