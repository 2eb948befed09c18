// Stand-in for AutoCAD Plant 3D's Autodesk.ProcessPower assemblies (PnP3dObjectsMgd, PnPProjectManagerMgd):
// the current plant project with its parts and drawings, and piping parts with their size properties.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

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

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public class SpecPort
    {
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public string[] PropNames => new List<string>(Values.Keys).ToArray();
        public object PropValue(string name) => Values[name];
    }

    public class PartSizeProperties : SpecPort
    {
        public Dictionary<string, SpecPort> Ports { get; } = new Dictionary<string, SpecPort>();
        public string[] PortNames => new List<string>(Ports.Keys).ToArray();
        public SpecPort Port(string name) => Ports[name];
    }

    /// <summary>A piping part (pipe, fitting, valve).</summary>
    public class Part : Entity
    {
        public PartSizeProperties PartSizeProperties { get; } = new PartSizeProperties();
    }
}
