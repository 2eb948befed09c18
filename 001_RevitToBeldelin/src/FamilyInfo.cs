/*
 * Holds a family's name, node id and entity path, with Types mapping each string key to an int.
 */
using Autodesk.Revit.DB;
using amazon.lib;
using System.Collections.Generic;
using vimexp;
using vim.Vimexp2;
using vim;

namespace RevitToBeldelin
{
    class FamilyInfo
    {
        public string Name { get; set; }
        public int NodeId { get; set; }
        public EntityPath Path { get; set; }
        public Dictionary<string, int> Types { get; } = new Dictionary<string, int>();
    }
}
