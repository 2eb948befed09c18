// Stand-in for Civil 3D's Autodesk.Civil.DatabaseServices (AeccDbMgd): TIN surfaces and pipe network parts.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public enum PartCatalogDataType { Double = 0, String = 1, Integer = 2, Boolean = 3 }

    public class PartDataField
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public PartCatalogDataType DataType { get; set; }
        public object Value { get; set; }
    }

    public class PartDataRecord
    {
        public List<PartDataField> Fields { get; } = new List<PartDataField>();
        public PartDataField[] GetAllDataFields() => Fields.ToArray();
    }

    /// <summary>A pipe network part (pipe or structure) with its catalogue data.</summary>
    public class Part : Entity
    {
        public PartDataRecord PartData { get; } = new PartDataRecord();
        public string PartType { get; set; } = "Pipe";
        public string PartSubType { get; set; } = "";
        public string PartDescription { get; set; } = "";
        public string PartSizeName { get; set; } = "";
    }

    /// <summary>A triangulated surface; its elevations span MinimumElevation..MaximumElevation.</summary>
    public class TinSurface : Surface
    {
        /// <summary>Civil 3D objects are view dependent: nothing in the world draw, the surface in each viewport's draw.</summary>
        protected override bool SubWorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw wd) => false;
        protected override void SubViewportDraw(Autodesk.AutoCAD.GraphicsInterface.ViewportDraw vd) => DrawShell(vd.Geometry);
        public double MinimumElevation => Bounds?.MinPoint.Z ?? 0;
        public double MaximumElevation => Bounds?.MaxPoint.Z ?? 0;
    }
}
