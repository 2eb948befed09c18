/*
 * Pairs a Revit sheet with its import record and works out, from the Evvirel project, whether the
 * sheet already exists there, whether it is CDE-linked and which full path it is shown under. The
 * document name is cached at construction for ordinal sorting.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using amazon.lib;
using vim;

namespace RevitToBeldelin.Sheets
{
    public class SheetInfo
    {
        private readonly string _docNameCache;

        internal SheetInfo(Document document)
        {
            Document = document;
            _docNameCache = CommonUtils.GetDocName(document);
        }

        public ElementId ElementId { get; set; }

        public Document Document { get; set; }

        public SSheetImport SheetImport { get; private set; }

        public bool HasExisting { get; private set; }

        public bool IsSheetCdeLinked { get; private set; }

        public string EvvirelFullPath { get; private set; }

        public string Name { get; set; }

        /// <summary>
        /// When the project already has a sheet with this guid, the path is its folder segments
        /// joined with '/'. For example, segments "A" and "B" with the title "Plan" give "A/B -
        /// Plan". If joining throws, only the last segment is used, and a null path or title falls
        /// back to the sheet's number or name. Otherwise the path is built from the import record's
        /// folder name and name.
        /// </summary>
        public void SetSheet(SSheetImport sheet, ralveto.Project project)
        {
            SheetImport = sheet;
            var sheetDocument = project.GetSheet(sheet.guid);
            if (sheetDocument != null)
            {
                HasExisting = true;
                IsSheetCdeLinked = sheetDocument.Body.IsCDELink(ralveto.Project.ContentSubtype.CDE);
                var evvirelPath = sheetDocument.GetDesc("descriptionTitle");
                string path;
                try
                {
                    path = System.IO.Path.Combine(sheetDocument.path.ToArray())
                        .Replace(System.IO.Path.DirectorySeparatorChar, '/');
                }
                catch (Exception e)
                {
                    Log.WriteOnce("SetSheet: error getting sheet path (" + e.Message + ")");
                    path = sheetDocument.path.LastOrDefault();
                }

                EvvirelFullPath = $"{path ?? sheet.number} - {evvirelPath ?? sheet.name}";
            }
            else
            {
                IsSheetCdeLinked = false;
                HasExisting = false;
                EvvirelFullPath = sheet.GetFolderName(project.Title) + '/' + sheet.GetName();
            }
        }

        /// <summary>
        /// Compares the cached names ordinally, so the ordering is case-sensitive and independent
        /// of culture.
        /// </summary>
        internal static int CompareByDocName(SheetInfo a, SheetInfo b)
        {
            return string.CompareOrdinal(a._docNameCache, b._docNameCache);
        }

        internal static int CompareById(SheetInfo a, SheetInfo b)
        {
            // ElementId must be set before sorting by id, because the constructor does not fill
            // it.
            return a.ElementId.Compare(b.ElementId);
        }

        public override string ToString()
        {
            return $"id={ElementId}, name: '{Name}'";
        }
    }
}
