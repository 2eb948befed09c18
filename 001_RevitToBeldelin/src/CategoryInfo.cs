/*
 * Records a category's node id and entity path, and collects its FamilyInfo objects in Families,
 * keyed by string.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using ralveto.db;
using vimexp;

namespace RevitToBeldelin
{
    class CategoryInfo
    {
        public int NodeId { get; set; }
        public vim.EntityPath Path { get; set; }
        public System.Collections.Generic.Dictionary<string, FamilyInfo> Families { get; } = new System.Collections.Generic.Dictionary<string, FamilyInfo>();
    }
}
