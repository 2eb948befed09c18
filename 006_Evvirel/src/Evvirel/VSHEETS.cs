/*
 * Plans exporter that prepares its sheet folders when built and reports sheets under category
 * "Sheet" with a .pdf extension.
 */
using amazon.lib;
using ralveto;
using vim;

namespace Evvirel
{
    public class VSHEETS : PlansExporter
    {
        public VSHEETS(vimexp.Project prj) :base(prj)
        {
            PrepareSheetsFolders();
        }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }
}
