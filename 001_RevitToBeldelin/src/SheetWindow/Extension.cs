/*
 * Extension methods that prepare Revit and export-parameter data for the sheet window. They turn a
 * sheet parameter into a category value, build a sheet label, and rebuild SheetInfo lists from
 * parallel index lists in ExportParams. Both Fill methods clear the list they are given before
 * refilling it.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitToBeldelin.SheetWindow
{
    public static class Extension
    {
        public static bool IsSheetSetUsed(this vim.ExportParams exportParams)
        {
            return exportParams.sheetGroup != null && exportParams.sheetGroup.IsSheetSet;
        }

        /// <summary>
        /// The checks run in order. A null or valueless parameter gives None. Any string-stored
        /// parameter is read as text before its type is looked at. Yes/No becomes the localized Yes
        /// or No, and any nonzero value counts as Yes. An integer keeps its number, and every other
        /// kind gives None.
        /// </summary>
        public static Info.SheetCategoryValue GetSheetCategoryValue(this Parameter param)
        {
            if (param == null)
                return Info.SheetCategoryValue.None;
            if (!param.HasValue)
                return Info.SheetCategoryValue.None;
            if (param.StorageType == StorageType.String)
                return new Info.SheetCategoryValue(param.AsString());
            var paramType = param.Definition.ParameterType;
            if (paramType == ParameterType.YesNo)
                return new Info.SheetCategoryValue(param.AsInteger() != 0
                    ? LocResources.Resources.Yes
                    : LocResources.Resources.No);
            if (paramType == ParameterType.Integer)
                return new Info.SheetCategoryValue(param.AsInteger());
            return Info.SheetCategoryValue.None;
        }

        public static string UIName(this ViewSheet sheet)
        {
            // For sheet number A101 and name Plan this returns "A101 - Plan".
            return sheet.SheetNumber + " - " + sheet.Name;
        }

        internal static void FillTreeSelection(this vim.ExportParams exportParams, List<Info.SheetInfo> treeSelection)
        {
            treeSelection.Clear();
            for (var i = 0; i < exportParams.int_sheets.Count; i++)
            {
                // The two lists are paired by position. If int_sheets_doc_id is shorter,
                // ElementAtOrDefault yields 0, so the sheet falls back to the first docs_sheets
                // entry.
                var docIndex = exportParams.int_sheets_doc_id.ElementAtOrDefault(i);
                treeSelection.Add(new Info.SheetInfo(exportParams.int_sheets[i],
                    exportParams.docs_sheets.ElementAtOrDefault(docIndex)));
            }
        }

        internal static void FillImageSheetIds(this vim.ExportParams exportParams, List<Info.SheetInfo> imageSheetIds)
        {
            imageSheetIds.Clear();
            // A null image list is replaced by an empty one for later callers, and the cleared
            // output stays empty.
            if (exportParams.int_image_sheets == null)
            {
                exportParams.int_image_sheets = new List<int>();
                return;
            }

            for (var i = 0; i < exportParams.int_image_sheets.Count; i++)
            {
                var docIndex = exportParams.int_image_doc_id.ElementAtOrDefault(i);
                imageSheetIds.Add(new Info.SheetInfo(exportParams.int_image_sheets[i],
                    exportParams.docs_sheets.ElementAtOrDefault(docIndex)));
            }
        }
    }
}
