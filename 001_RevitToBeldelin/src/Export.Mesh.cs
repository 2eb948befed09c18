using System;
using Autodesk.Revit.DB;
using amazon.lib;
using vimexp;
using vim;
using vimexp.Tool;
using ralveto.db;
using vim.Utils;

namespace RevitToBeldelin
{
    /// <summary>
    /// Input for exporting one polymesh with its active material.
    /// </summary>
    internal class ExportMeshSource
    {
        public PolymeshTopology Node { get; set; }
        public vimexp.Guid CurrentMaterialId { get; set; }
    }
}
