/*
 * Holds a level's name, node id and int-keyed categories; Path is built from Name on first read
 * and cached afterwards.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using vimexp;
using vim;

namespace RevitToBeldelin
{
	class LevelInfo
    {
		EntityPath _path;
        public string Name { get; set; }
        public int NodeId { get; set; }
        public EntityPath Path { get { return _path ?? (_path = EntityPath.CreateFromName(Name ?? "")); } }
        public Dictionary<int, CategoryInfo> Categories { get; } = new Dictionary<int, CategoryInfo>();
    }
}
