/*
 * Edits the stamp colour of several issues at once. IsSameFileds reports a shared colour wrapped
 * in RefNullable, or null when the colours differ. GetViewData passes that value and the multiple
 * flag to the colour field. The colour picker's result, or a colour given to SetColor, lands in
 * ReturnFromEditHandler, and InnerApply then writes a non-null colour to each issue.
 */
using aux;
using static info.MarkerInfoGuiElements;
using markup;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class StampInstanceColorMultipleEditableInfo : IssueMultipleEditableInfoNullable<MarkerInfoStampColor.RefreshData, GUIStampEditColor.RefreshData, RefNullable<ColorTypeEnum>>
    {
        public StampInstanceColorMultipleEditableInfo(IssuesHolder issues) : base(issues, Marker.Field.StampColor, Marker.OP.ChangeStampColor)
        {
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.СOLOR;
        }

        /// <summary>
        /// Lets other code set the colour as if it had come back from the picker.
        /// </summary>
        public void SetColor(RefNullable<ColorTypeEnum> color)
        {
            ReturnFromEditHandler(color);
        }

        protected override MarkerInfoStampColor.RefreshData GetViewData()
        {
            GetCurrentValue(out RefNullable<ColorTypeEnum> value, out bool isMultiple);
            return new MarkerInfoStampColor.RefreshData()
            {
                valueEnum = value,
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
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue ?? default,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<ColorTypeEnum> sameData)
        {
            sameData = null;
            // Colours are compared as ColorTypeEnum values: two White stamps give true with
            // sameData White, while White and another colour give false and leave sameData null.
            bool equal = ListUtil.IsSameFields(issues.list, s => StampsHelper.GetStampEnumColor(s.data), (val1, val2) => val1 == val2, out ColorTypeEnum val);
            if (equal)
            {
                sameData = new RefNullable<ColorTypeEnum>(val);
            }
            return equal;
        }

        protected override void OpenEdit(GUIStampEditColor.RefreshData editData)
        {
            ge.ShowStampColorEditInfo(new BaseGenericDataProvider<GUIStampEditColor.RefreshData>(editData));
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null changedValue leaves every issue's colour as it is.
            if (changedValue != null)
                MarkersHelper.ChangeStampColor(issue.data, changedValue.Value, applyImmediately);
        }
    }
}
