using System.Collections.Generic;
using ralveto;
using vim;
using vimexp;
using Project = vimexp.Project;
using SViewPoints = vim.SViewPoints;

namespace ImportIFC
{
    /// <summary>
    /// Exporter/importer of sheets PDF data.
    /// Specific implementation for Sheets in PDF format
    /// </summary>
    public class VSHEETS : PlansExporter
    {
        /// <summary>
        /// Set the category name and the sheets file extension.
        /// </summary>
        public override string SheetCategoryName { get { return "Sheet"; } }
        /// <summary>
        /// The setter ignores any assigned value, so the extension is always ".pdf".
        /// </summary>
        public override string SheetExt { get { return ".pdf"; } protected set { } }


        /// <summary>
        /// Starts with empty viewpoint and sheet lists, so an empty sheet set is written when
        /// nothing is added.
        /// </summary>
        public VSHEETS(Project vibProject) : base(vibProject)
        {
            viewpoints = new SViewPoints();
            viewpoints.viewpoints = new List<SViewPoint>();
            this.sheets = new SSheetsImport()
            {
                Items = new List<SSheetImport>()
            };
        }
    }
}
