/*
 * Edits the stamp colour of one issue. Both the field view and the colour picker read the marker's
 * current colour through StampsHelper.GetStampEnumColor. A non-null picked colour is written back
 * immediately.
 */
using aux;
using static info.MarkerInfoGuiElements;
using markup;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class StampInstanceColorSingleEditableInfo : IssueSingleEditableInfo<MarkerInfoStampColor.RefreshData, GUIStampEditColor.RefreshData, RefNullable<ColorTypeEnum>>
    {
        public StampInstanceColorSingleEditableInfo(MarkerComponent issue) : base(issue, Marker.Field.StampColor, Marker.OP.ChangeStampColor)
        {
        }

        protected override MarkerInfoStampColor.RefreshData GetViewData()
        {
            // The colour is always wrapped, so the view never receives a null valueEnum;
            // isMultiple comes from the base class.
            return new MarkerInfoStampColor.RefreshData
            {
                valueEnum = new RefNullable<ColorTypeEnum>(StampsHelper.GetStampEnumColor(marker)),
                isInherited = isInherited,
                IsMultiple = isMultiple,
                baseData = GetBaseEditData()
            };
        }

        protected override IClearableSetHandler<MarkerInfoStampColor.RefreshData> Controller => ge.stampColorFieldController;

        protected override GUIStampEditColor.RefreshData GetEditData()
        {
            return new GUIStampEditColor.RefreshData
            {
                toSelect = new RefNullable<ColorTypeEnum>(StampsHelper.GetStampEnumColor(marker)),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIStampEditColor.RefreshData editData)
        {
            ge.ShowStampColorEditInfo(new BaseGenericDataProvider<GUIStampEditColor.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<ColorTypeEnum> editedData)
        {
            // A null result leaves the colour unchanged; otherwise the colour is applied at once,
            // since the last argument is true.
            if (editedData != null)
                MarkersHelper.ChangeStampColor(marker, editedData.Value, true);
        }
    }
}
