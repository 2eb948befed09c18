/*
 * Writes each exported entity's name, type, room and collision attributes into the shared storage,
 * and keeps an id generator's path stack in step with entity nesting. Each StartEntity overload
 * starts the base entity, writes its attributes, then pushes a path item. DoneEntity ends the base
 * entity and then pops, so every start needs one matching done. Property arrays are flat key/value
 * sequences, and a key may carry a group name in angle brackets.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using vim;
using vimexp;

namespace Evvirel
{
    public sealed class ArchiCADEntityExport : EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;
        public ArchiCADEntityExport(EntityStorage storage)
        : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static ArchiCADEntityExport Create(EntityStorage storage)
        {
            return new ArchiCADEntityExport(storage);
        }

        public void ExportEntityAttributes(int item_id, Arch_Project ap, string story)
        {
            // The title is the file name without directory or extension, so a path ending in
            // "House.pln" gives "House".
            string title = Path.GetFileName(Path.GetFileNameWithoutExtension(ap.path));

            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, title);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwSourceFileNameAttrib, ap.path);
        }

        public void ExportEntityAttributes(int item_id, string story)
        {
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, story);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwTypeAttrib, story);
        }

        /// <summary>
        /// Every element is checked, values as well as keys, so an "IfcSpace" in either position
        /// marks the entity as a room.
        /// </summary>
        bool iSRoom(System.Array parray)
        {
            foreach (var a in parray)
                if (((string)a).Equals("IfcSpace"))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the element right after the first exact match, or null when nothing matches.
        /// </summary>
        string GetValueName(System.Array parray, string key_name)
        {
            for (int i = 0; i < parray.Length; i++) 
                if (((string)parray.GetValue(i)).Equals(key_name))
                    return (string)parray.GetValue(i+1);
            return null;
        }

        public string ExportEntityAttributes(int item_id, System.Array parray, string story)
        {
            string guid = String.Empty;
            string xid = null;
            bool room_flag = iSRoom(parray);
            bool collision_flag = false;
            if (room_flag)
                storage.AddAttribute(item_id, ralveto.db.EntityAttributes.EvvirelRoomFlagAttrib, 1L);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwTypeAttrib, room_flag ? "Room": "Object");
            // Elements are read as pairs, so a trailing odd element is ignored.
            for (int i = 0; i < parray.Length / 2; i++)
            {
                // Decode key data
                string[] keyVal = ((string)parray.GetValue(i * 2)).Split('<', '>');
                string groupName = (keyVal.Length == 3) ? keyVal[1] : null;
                string key = (keyVal.Length == 3) ? keyVal[2] : (string)parray.GetValue(i * 2);

                string value = (string)parray.GetValue(i*2+1);

                // If several pairs are keyed "Id", the last one wins. With none, the method
                // returns the empty string.
                guid = (key == "Id") ? (string)parray.GetValue(i*2+1) : guid;
                xid = (key == "GlobalId") ? (string)parray.GetValue(i * 2 + 1) : xid;

                // Only an ungrouped "Name" sets the entity name. A grouped "Name" is stored as an
                // ordinary group property instead.
                if (key == "Name" && groupName == null)
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, string.IsNullOrWhiteSpace(value) ? "NoName" : value);
                else
                {
                    AddGroupProperty(key, value, groupName, item_id);
                    // The collision attribute is added at most once: at the first value containing
                    // one of these words in any case, such as "Basic Wall".
                    if (!collision_flag)
                    {
                        if (value.ToLower().Contains("wall") || value.ToLower().Contains("slab") ||
                            value.ToLower().Contains("column") || value.ToLower().Contains("stair") ||
                            value.ToLower().Contains("roof"))
                        {
                            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.EvvirelCollisionTypeAttrib, 1L);
                            collision_flag = true;
                        }
                    }
                }
            }

            return guid;
        }

        public new int StartEntity(string story)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, story);
            // The generator may be null, and then no path item is pushed.
            _evvirelIdGenerator?.PushPathItemFor(item_id, story);
            return item_id;
        }

        public new int StartEntity(System.Array array, string story)
        {
            int item_id = base.StartEntity();
            ExportEntityAttributes(item_id, array, story);
            _evvirelIdGenerator?.PushPathItemFor(item_id, array);
            return item_id;
        }

        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }

        public void StoreLevels(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            storage.AddLevelsGrids(gridSystemName, levels, grids);
        }
    }

    /// <summary>
    /// Gives access to the shared BridgeVIM5 instance through MarkersApp.
    /// </summary>
    public class MarkersApp
    {
        public static BridgeVIM5 Instance
        {
            get { return BridgeVIM5.Instance; }
        }
    }
}
