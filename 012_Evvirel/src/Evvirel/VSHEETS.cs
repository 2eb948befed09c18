/*
 * Exports sheets as PDF files under the category name "Sheet". It prepares the sheet folders as
 * soon as it is constructed for a project, then collects viewpoints and sheets.
 */
using amazon.lib;
using ralveto;
using vim;

using LocResources;

namespace Evvirel
{
    public class VSHEETS : ralveto.PlansExporter
    {

        public override string SheetCategoryName
        {
            get
            {
                return "Sheet";
            }
        }
        public override string SheetExt { get => ".pdf";  protected set { } }

        public SViewPoints viewpoints;
        public SSheets sheets;
                
        public string m_tempPath;
        public string thumbDir;

        public VSHEETS(vimexp.Project prj): base(prj)
        {
            PrepareSheetsFolders();

        }

    }
}
