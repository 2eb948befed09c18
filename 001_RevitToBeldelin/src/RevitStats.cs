/*
 * Holds export counters: RpcInfo adds a scale to the mesh info, and RevitStats adds geometry
 * timing, cylindrical-surface statistics and instance counts to the base CAD statistics.
 */
using Autodesk.Revit.DB;
using System.Collections.Concurrent;
using vim.Vimexp2;

namespace RevitToBeldelin
{
    internal class RpcInfo : MeshInfo
    {
        internal float Scale
        {
            get;
            set;
        }
    }

    internal class RevitStats : vimexp.Scene.CadStats
    {
        public long TmProcessGeom
        {
            get;
            set;
        }
        public CylindricalStats CylindricalStats { get; } = new CylindricalStats();
        public int ResolvedInstances { get; set; }
        public int SkippedNoGeometry { get; set; }
        public int CylindricalSurfaces { get; set; }
    }
}
