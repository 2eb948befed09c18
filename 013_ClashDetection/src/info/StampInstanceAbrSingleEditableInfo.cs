/*
 * Edits the stamp abbreviation of one issue. The view always uses NORMAL mode and shows the
 * issue's abbreviation, or an empty caption when there is none. The picker opens on the service's
 * stamp list with the issue's own entry preselected, and a chosen entry is written back
 * immediately.
 */
using aux;
using static info.MarkerInfoGuiElements;
using System.Collections.Generic;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class StampInstanceAbrSingleEditableInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectABR.RefreshData, StampSelectableData>
    {
        public StampInstanceAbrSingleEditableInfo(MarkerComponent issue) : base(issue, Marker.Field.StampAbbr, Marker.OP.ChangeStampAbbr)
        {
        }


        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            string abr = StampsHelper.GetABR(issue.data) ?? string.Empty;
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), abr, MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.stampABRFieldController;

        protected override GUIMarkerSelectABR.RefreshData GetEditData()
        {
            List<StampSelectableData> collection = StampSelectableData.GetListFromService();
            // If the issue's abbreviation is not in the service list, a placeholder built from the
            // marker is appended so that it can still be preselected.
            StampSelectableData data = StampSelectableData.TryFindOrAddInCollection(issue.data, collection);
            return new GUIMarkerSelectABR.RefreshData(collection, canSelectNoneOnEdit, data, ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerSelectABR.RefreshData editData)
        {
            ge.ShowSelectABREditInfo(new BaseGenericDataProvider<GUIMarkerSelectABR.RefreshData>(editData));
        }

        protected override void ApplyChanges(StampSelectableData editedData)
        {
            // A null result changes nothing; otherwise only the chosen entry's Abr is written.
            if (editedData != null)
                MarkersHelper.ChangeStampABR(issue.data, editedData.Abr, applyImmediately: true);
        }
    }
}
