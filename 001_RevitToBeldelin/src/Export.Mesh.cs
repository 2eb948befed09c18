/*
 * Pairs a Revit polymesh with the material id currently applied to it.
 */
using System;
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;
using vim;
using ralveto.db;

namespace RevitToBeldelin
{
    internal class ExportMeshSource
    {
        public PolymeshTopology Node { get; set; }
        public vimexp.Guid CurrentMaterialId { get; set; }
    }
}
