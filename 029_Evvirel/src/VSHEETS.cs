using ralveto;

namespace Evvirel
{
    /// <summary>The sheets of an AutoCAD export: layouts plotted to PDF.</summary>
    public class VSHEETS : PlansExporter
    {
        public VSHEETS(vimexp.Project prj) : base(prj)
        {
            PrepareSheetsFolders();
        }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }
}
