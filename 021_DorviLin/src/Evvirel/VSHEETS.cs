/*
 * Configures the PlansExporter base for sheet output, naming the category "Sheet" and fixing the
 * file extension to ".pdf".
 */
using ralveto;

namespace Evvirel
{
    public class VSHEETS : PlansExporter
    {
        public VSHEETS(vimexp.Project vibProject) : base(vibProject)
        {
        }

        public override string SheetCategoryName => "Sheet";

        public override string SheetExt
        {
            get { return ".pdf"; }
            protected set { }
        }
    }
}
