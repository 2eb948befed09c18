/*
 * Shows and edits a stamp template's priority. The view resolves the priority from mainData and
 * parentData with an inherited flag. The editor preselects mainData's own value and may allow
 * none. The chosen nullable priority is written back to mainData.
 */
using aux;
using vim;

namespace info
{
	using Marker = vim.Marker;
	public class StampTemplatePrioritySingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable<Marker.PriorityEnum>>
	{
		public StampTemplatePrioritySingleEditableInfo(MarkerPreset mainData, MarkerPreset parentData = null) 
			: base(mainData, parentData)
		{
		}		

		protected override MarkerInfoPriority.RefreshData GetViewData()
		{
			bool isInherited;
			RefNullable<Marker.PriorityEnum> priority;
			// priority is a RefNullable, so a missing value reaches the view data as null.
			StampsHelper.GetTotalStructSingleValue<Marker.PriorityEnum>(Marker.Field.Priority, (p) => p.Priority, mainData, parentData, out priority, out isInherited);
			return new MarkerInfoPriority.RefreshData(){
				priorityEnum = priority,
				isInherited = isInherited,
				IsMultiple = isMultiple,
				baseData = GetBaseEditData()
			};
		}

		protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller => ge.priorityFieldController;

		protected override GUIMarkerEditPriority.RefreshData GetEditData()
		{
			// parentData is not passed, so an inherited priority is not preselected in the editor.
			var nullableValue = StampsHelper.GetTotalStructSingleValue<Marker.PriorityEnum>(Marker.Field.Priority, (p) => p.Priority, mainData);
			return new GUIMarkerEditPriority.RefreshData(){
				toSelect = nullableValue,
				canSelectNone = canSelectNoneOnEdit,
				OnReturn = ReturnFromEditHandler,
			};
		}

		protected override void OpenEdit(GUIMarkerEditPriority.RefreshData editData)
		{
            ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData));
		}

		protected override void ApplyChanges(RefNullable<Marker.PriorityEnum> editedData)
		{
			StampsHelper.ChangeNullablePriority(mainData, editedData);
		}
	}
}
