// New in the build: written from its caller (009 AppShareGUIMaster.UpdateProject.cs, project.Data?.sync_clashes_options).
namespace ralveto
{
    public partial class Project
    {
        /// <summary>The current scene description's content; null when the project has none.</summary>
        public vim.SceneDescContent Data => Prj4_GetSceneDesc((ralveto.db.ProjectRev)null)?.Data;
    }
}
