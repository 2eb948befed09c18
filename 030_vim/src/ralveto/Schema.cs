// New in the build: written from its caller (Project.RestoreRevision), names of project database tables.
namespace ralveto
{
    /// <summary>
    /// Table names of the project database, for SQL written by hand.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// The revisions of all branches (db.ProjectRev).
        /// </summary>
        public const string RevisionTable = "ProjectRev";

        /// <summary>
        /// Tables whose rows are dated by the revision that wrote them (project_revision_id).
        /// </summary>
        public static readonly string[] dateRevisionTableList = { "Content", "DocumentContent", "DocumentPartContent" };
    }
}
