/*
 * Edits the priority of one marker. The view and the editor both read the marker's current
 * Priority directly. ApplyChanges writes a non-null edited value immediately, and a null result
 * changes nothing.
 */
using vim;
using RTL;
using aux;

namespace info
{
	using Marker = vim.Marker;
	public class IssuePrioritySingleInfo : IssueSingleEditableInfo<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable<vim.Marker.PriorityEnum>>
	{
		#region implemented abstract members of GenericBaseInfo

		public IssuePrioritySingleInfo (MarkerComponent issue)
			: base (issue, Marker.Field.Priority, Marker.OP.EditPriority)
		{
		}

		protected override MarkerInfoPriority.RefreshData GetViewData ()
		{
			// Always wraps the current priority, so this view never carries a null value;
			// isMultiple and isInherited come from the base.
			return new MarkerInfoPriority.RefreshData {
				priorityEnum = new RefNullable<vim.Marker.PriorityEnum>(marker.Priority),
				isInherited = isInherited,
				IsMultiple = isMultiple,
				baseData = GetBaseEditData()
			};
		}

		#endregion


		#region implemented abstract members of GenericInfoControllerSingleEditable
		
		protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller
		{
			get  {
				return ge.priorityFieldController;
			}
		}

		#endregion

		#region GenericEditableInfo implementation

		protected override GUIMarkerEditPriority.RefreshData GetEditData ()
		{
			return new GUIMarkerEditPriority.RefreshData {
				canSelectNone = canSelectNoneOnEdit,
				toSelect = new RefNullable<vim.Marker.PriorityEnum>(marker.Priority),
				OnReturn = ReturnFromEditHandler
			};
		}
		
		#endregion

		protected override void OpenEdit (GUIMarkerEditPriority.RefreshData editData)
		{
			ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData)
			                       );
		}

		protected override void ApplyChanges (RefNullable<vim.Marker.PriorityEnum> editedData)
		{
			// Passes true for an immediate write, whereas the multi-issue version passes its
			// applyImmediately flag.
			if (editedData != null)
				MarkersHelper.ChangePriority (marker, editedData.Value, true);
		}
	}
}
