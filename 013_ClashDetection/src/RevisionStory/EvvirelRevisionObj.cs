/*
 * Holds a non-null project revision and the sheet document it belongs to, and hands both back
 * unchanged as an IEvvirelSheetRevizion value pair.
 */
namespace RevisionStory
{
    public class EvvirelRevisionObj : IEvvirelSheetRevizion
    {
        private NN<ralveto.db.ProjectRev> rev;
        private ralveto.Project.Sheet     sheetDoc;

        public EvvirelRevisionObj(NN<ralveto.db.ProjectRev> rev, ralveto.Project.Sheet sheetDoc)
        {
            this.rev      = rev;
            this.sheetDoc = sheetDoc;
        }

        public NN<ralveto.db.ProjectRev> GetProjectRev()
        {
            return rev;
        }

        public ralveto.Project.Sheet GetSheetDocument()
        {
            return sheetDoc;
        }
    }
}
