// Stand-in for AutoCAD Plant 3D's Autodesk.ProcessPower.PnP3dObjects assembly (PnP3dObjectsMgd): piping parts
// with their size properties.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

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
