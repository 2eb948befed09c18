/*
 * Gives a project a display name for a combobox through IGotName, wrapping either a real project
 * or a placeholder name.
 */
using static amazon.lib.Procore;

namespace integration.procore
{
    public class ProjectWrapper : IGotName
    {
        private string dummyName; // For dummy, impersonalization and error cases
        public amazon.lib.Procore.Project project { get; private set; }

        public ProjectWrapper(Project project)
        {
            this.project = project;
        }

        public ProjectWrapper(string dummyName)
        {
            this.dummyName = dummyName;
        }

        /// <summary>
        /// Returns the project's name when its Id is non-zero and dummyName otherwise. For example,
        /// EditMode's placeholder wrapper shows the title string it was built with.
        /// </summary>
        public string nameStr
        {
            get
            {
                if (project.Id != 0)
                {
                    return project.Name;
                }

                return dummyName;
            }
        }
    }
}
