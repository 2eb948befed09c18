/*
 * A plans exporter whose sheets use the ".png" extension and the category name "Sheet". The
 * constructor starts it with empty viewpoint and sheet-import lists, and values assigned to
 * SheetExt are discarded.
 */
using System.Collections.Generic;
using vim;

namespace MellaLor
{
    public class VSHEETS : ralveto.PlansExporter
    {
        public override string SheetExt
        {
            get { return ".png"; }
            protected set { }
        }

        public override string SheetCategoryName
        {
            get { return "Sheet"; }
        }

        public VSHEETS(vimexp.Project prj) : base(prj)
        {
            viewpoints = new SViewPoints();
            viewpoints.viewpoints = new List<SViewPoint>();
            sheets = new SSheetsImport() { Items = new List<SSheetImport>() };
        }
    }
}
