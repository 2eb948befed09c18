/*
 * Read-only pair of a ProjectRev and an ICdeFile, set once by the constructor.
 */
using ralveto.db;

namespace embedded_viewer
{
    public struct RevisionItemStruct
    {
        public readonly ProjectRev projRev;
        public readonly ICdeFile cdeFile;

        public RevisionItemStruct(ProjectRev projRev, ICdeFile cdefile)
        {
            this.projRev = projRev;
            cdeFile = cdefile;
        }
    }
}
