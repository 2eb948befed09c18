/*
 * Gives access to a revision's NN-wrapped project revision and its sheet document.
 */
#nullable enable

namespace RevisionStory
{
    public interface IEvvirelSheetRevizion
    {
        NN<ralveto.db.ProjectRev> GetProjectRev();
        ralveto.Project.Sheet GetSheetDocument();
    }
}
