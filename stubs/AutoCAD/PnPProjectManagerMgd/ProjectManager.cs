// Stand-in for AutoCAD Plant 3D's project manager assembly (PnPProjectManagerMgd, which Plant 3D loads and the
// AutoCAD plug-in looks for to tell Plant 3D apart): the current plant project with its parts and drawings.
using System.Collections.Generic;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnPProjectDrawing
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string RelativeFileName { get; set; }
    }

    public class Project
    {
        public List<PnPProjectDrawing> Drawings { get; } = new List<PnPProjectDrawing>();
        public List<PnPProjectDrawing> GetPnPDrawingFiles() => new List<PnPProjectDrawing>(Drawings);
    }

    public class PlantProject : Project
    {
        public static string DefaultProject { get; set; }
        public static readonly Dictionary<string, PlantProject> Known = new Dictionary<string, PlantProject>();
        public string Name { get; set; }
        public string ProjectFolderPath { get; set; }
        public List<Project> ProjectParts { get; } = new List<Project>();
        public static PlantProject LoadProject(string projectXmlPath, bool readOnly) => Known.TryGetValue(projectXmlPath, out var p) ? p : null;
    }
}

namespace Autodesk.ProcessPower.PlantInstance
{
    public static class PlantApplication
    {
        public static ProjectManager.PlantProject CurrentProject { get; private set; }
        public static void SetCurrentProject(ProjectManager.PlantProject project) { CurrentProject = project; }
    }
}
