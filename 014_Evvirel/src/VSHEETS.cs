/*
 * Sets up the base plans exporter for sheets saved as PDF files, and prepares the sheet folders
 * when it is built.
 */
using System.ComponentModel.Design;
using amazon.lib;
using ralveto;
using vim;
using vimexp;

namespace Evvirel
{
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project prj) : base(prj)
        {
            PrepareSheetsFolders();
        }

        public override string SheetCategoryName => "Sheet";
        /// <summary>
        /// The setter ignores its value, so the extension stays ".pdf" even when the base class
        /// assigns another.
        /// </summary>
        public override string SheetExt
            { get => ".pdf"; protected set { } }
    }
}
