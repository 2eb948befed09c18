/*
 * Handles AutoCAD layouts for SheetsExport: it lists a drawing's layouts in tab order, describes
 * the active drawing as a one-sheet container, and plots the active drawing's current layout into
 * a VSHEETS set. Both the described and the plotted sheet take their identity from
 * IdentifyWith_OpenedSheet, so they match.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using vimexp;

namespace Evvirel
{
    partial class SheetsExport
    {
        /// <summary>The drawing's layouts (Model first), in tab order.</summary>
        private static List<ObjectId> GetLayoutIds(Database db)
        {
            // Layouts are found through the block table: each layout owns a block record with
            // IsLayout set, and that record's LayoutId opens the Layout.
            var layouts = new List<Layout>();
            using (var t = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in blockTable)
                {
                    var block = (BlockTableRecord)t.GetObject(id, OpenMode.ForRead);
                    if (block.IsLayout)
                        layouts.Add((Layout)t.GetObject(block.LayoutId, OpenMode.ForRead));
                }
            }
            // Sorting by TabOrder puts the lowest tab first; only the ObjectIds leave the method.
            return layouts.OrderBy(l => l.TabOrder).Select(l => l.Id).ToList();
        }

        /// <summary>The active drawing as one sheet, identified as IdentifyWith_OpenedSheet identifies it.</summary>
        private static SheetContainer ReckonCurrentDocumentAsSheet()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var mark = IdentifyWith_OpenedSheet(doc);
            // The container is named by the drawing's file name only, without its folder.
            var container = new SheetContainer(Path.GetFileName(doc.Name));
            container.Add(new vim.SSheet { name = mark.name, number = mark.number, id = mark.id, guid = mark.guid });
            return container;
        }

        /// <summary>Plots the active drawing's current layout when the requested sheets include it.</summary>
        private static void ExportCurrentViewAsSheet(Autodesk.AutoCAD.ApplicationServices.Document doc, VSHEETS vsheets, List<vim.SSheet> sheets)
        {
            var mark = IdentifyWith_OpenedSheet(doc);
            // Nothing is plotted when there is no sheet set, or when no requested sheet matches
            // the current drawing by id or by guid.
            if (vsheets == null || !sheets.Any(s => s.id == mark.id || s.guid == mark.guid))
                return;
            var layout = LayoutManager.Current.CurrentLayout;
            var export_sheet = new vim.SSheetImport
            {
                name = "",
                number = mark.name,
                id = mark.id,
                guid = mark.guid,
                desc = new vim.ObjectDescripData { descriptions = new List<vim.EntryStringString>(0) },
                cad_creator = (int)vim.HostApp.Id.Autocad,
                viewPorts = new List<vim.SViewPort>(1),
                OwningFilename = Path.GetFileName(Export.m_active_project_name),
            };
            // Binding data comes from the current export scene, so the sheet refers to the same
            // model data as the export.
            export_sheet.SetBindingData(Export.GetScene().BindData);
            string path = vsheets.MakeSheetFilePath(export_sheet);
            // DWF_Export runs only when DWF_Plot returns false; the sheet is added to the set in
            // either case.
            if (!DWF_Plot(doc, path, vsheets.GetThumbPath(path), layout, export_sheet))
                DWF_Export(doc, path, vsheets.GetThumbPath(path), layout);
            vsheets.Add(export_sheet);
        }
    }
}
