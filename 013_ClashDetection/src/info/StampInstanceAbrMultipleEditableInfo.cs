/*
 * Edits the stamp abbreviation of several issues at once. GetViewData shows the common
 * abbreviation, or a multiple-values mode when there is none. GetEditData builds the picker list
 * from the stamp service and preselects an entry when one is known. The picker's choice, or
 * SetAbrFromStampTemplate, goes through ReturnFromEditHandler, and InnerApply then writes a
 * non-empty chosen abbreviation to each issue.
 */
using aux;
using static info.MarkerInfoGuiElements;
using System.Collections.Generic;
using vim;

namespace info
{
    using Marker = vim.Marker;
    public class StampInstanceAbrMultipleEditableInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerSelectABR.RefreshData, string>
    {
        public StampInstanceAbrMultipleEditableInfo(IssuesHolder issues) : base(issues, Marker.Field.StampAbbr, Marker.OP.ChangeStampAbbr)
        {
        }

        public void SetAbrFromStampTemplate(string abr)
        {
            ReturnFromEditHandler(abr);
        }

        protected override InfoFieldsApplyOrder GetApplyOrder()
        {
            return InfoFieldsApplyOrder.СOLOR;
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            GetCurrentValue(out string abr, out bool isMultiple);
            MarkerInfoCommonField.Mode mode;
            string caption = string.Empty;

            // Differing abbreviations and a shared null one both show as MULTIPLE with an empty
            // caption: "A" with "B" gives MULTIPLE, while "A" with "A" gives NORMAL with the
            // caption "A".
            if (isMultiple || abr == null)
            {
                mode = MarkerInfoCommonField.Mode.MULTIPLE;
            }
            else
            {
                mode = MarkerInfoCommonField.Mode.NORMAL;
                caption = abr;
            }

            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), caption, mode, isInherited);
        }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller => ge.stampABRFieldController;


        protected override GUIMarkerSelectABR.RefreshData GetEditData()
        {
            GetCurrentValue(out string value, out bool isMultiple);
            List<StampSelectableData> collection = StampSelectableData.GetListFromService();
            StampSelectableData data = null;

            // With one issue the entry is looked up by its marker, so an abbreviation missing from
            // the service list is added, with the marker's title as its description.
            if (issues.list.Count == 1)
            {
                data = StampSelectableData.TryFindOrAddInCollection(issues.list[0].data, collection);
            }
            else if (!isMultiple && !string.IsNullOrEmpty(value))
            {
                data = StampSelectableData.TryFindOrAddInCollection(value, collection);
            }
            else
            {
                // The values differ here, so each non-empty abbreviation is added to the list if
                // it is missing; all current values can then be picked, but none is preselected.
                foreach (var issue in issues.list)
                {
                    StampSelectableData.TryFindOrAddInCollection(issue.data.StampAbbr, collection);
                }
            }

            return new GUIMarkerSelectABR.RefreshData(collection, canSelectNoneOnEdit, data, ReturnFromEditHandler2);
        }

        /// <summary>
        /// Adapts the picker's StampSelectableData result to the string value; a null choice is
        /// passed on as null.
        /// </summary>
        private void ReturnFromEditHandler2(StampSelectableData data)
        {
            if (data == null)
            {
                ReturnFromEditHandler(null);
                return;
            }

            ReturnFromEditHandler(data.Abr);
        }

        protected override bool IsSameFileds(IssuesHolder issues, out string sameData)
        {
            return ListUtil.IsSameFields(issues.list, s => StampsHelper.GetABR(s.data), (val1, val2) => val1 == val2, out sameData);
        }

        protected override void OpenEdit(GUIMarkerSelectABR.RefreshData editData)
        {
            ge.ShowSelectABREditInfo(new BaseGenericDataProvider<GUIMarkerSelectABR.RefreshData>(editData));
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // A null or empty choice leaves each issue's abbreviation unchanged.
            if (!string.IsNullOrEmpty(changedValue))
                MarkersHelper.ChangeStampABR(issue.data, changedValue, applyImmediately);
        }
    }
}
