/*
 * Writes names and properties for the entities of an RVM import, and keeps the static current
 * group name that path building and logging read. The file overload fills in the document entity
 * from the FileInfo and model JSON. The action overload names each model, group, object or
 * geometry entity and copies its PDMS attributes. StartEntity opens an entity, writes these
 * attributes and then asks the id generator for a path, so the generator sees the name just set.
 */
using System.IO;
using LitJson;
using DorviLin;
using vim;

namespace ImportRVM
{
    public sealed class RVMEntityExport : vimexp.EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        /// <summary>
        /// Shared across instances; each group or object entity sets it, and it keeps that value
        /// until the next one.
        /// </summary>
        public static string current_group_name;

        public RVMEntityExport(vimexp.EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static RVMEntityExport Create(vimexp.EntityStorage storage)
        {
            return new RVMEntityExport(storage);
        }

        /// <summary>
        /// Gives the document entity the file name, the full path, type "File" and six properties
        /// under "PDMS File Comments". Four come from the file JSON keys FInfo, Fnote, Fdate and
        /// Fuser, and two from the model project and name.
        /// </summary>
        public void ExportEntityAttributes(int item_id, JsonData file_info, JsonData jdata, string file_path)
        {
            var fileName = Path.GetFileName(file_path);
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib,
                fileName);

            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwSourceFileNameAttrib, file_path);

            var categoryName = "PDMS File Comments";
            AddGroupProperty("Banner", file_info["FInfo"].GetString(), categoryName, item_id);
            AddGroupProperty("File Note", file_info["Fnote"].GetString(), categoryName, item_id);
            AddGroupProperty("File Date", file_info["Fdate"].GetString(), categoryName, item_id);
            AddGroupProperty("File User", file_info["Fuser"].GetString(), categoryName, item_id);
            AddGroupProperty("Project", jdata["Model project"].GetString(), categoryName, item_id);
            AddGroupProperty("MDB", jdata["Model Name"].GetString(), categoryName, item_id);

            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwTypeAttrib,
                "File");
        }

        public void ExportEntityAttributes(int item_id, JsonData jdata, ActionType actionType)
        {
            // Level is the count of open groups, taken before Scene pushes the new group, so a
            // top-level group logs with no extra indent.
            var level = Scene.GetLevel();
            switch (actionType)
            {
                case ActionType.beginModel:
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, "Model");
                    AddGroupProperty("Model project", jdata["Model project"].GetString(), null, item_id);
                    AddGroupProperty("Model Name", jdata["Model Name"].GetString(), null, item_id);
                    DorviLin.SLog.Write(
                        $"{GetIndent(level)}    ->{"Model name"} [{jdata["Model Name"].GetString()}]");
                    break;
                case ActionType.biginGroup:
                    current_group_name = jdata["GroupName"].GetString();
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, current_group_name);
                    DorviLin.SLog.Write($"{GetIndent(level)}    ->{"Group Name"} [{current_group_name}]");
                    break;
                case ActionType.CObject:
                    current_group_name = jdata["GroupName"].GetString();
                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, current_group_name);
                    DorviLin.SLog.Write($"{GetIndent(level)}    ->{"Object Name"} [{current_group_name}]");
                    break;
                // Geometry has no name of its own: it takes the key of the innermost open group,
                // or "Geometry" with none open, and returns before the attribute step.
                case ActionType.Geometry:
                    var lastEntityData = Export.GetLastGroupData();
                    if (lastEntityData.Key == null)
                    {
                        storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, "Geometry");
                        return;
                    }

                    storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, lastEntityData.Key);
                    jdata = lastEntityData.Value;
                    return;
            }

            // Each entry of an "Attributes" array becomes a PDMS property with that entry's name
            // and value; a non-array value adds nothing.
            if (jdata != null && jdata.TryGetValue("Attributes", out var attrData))
            {
                var cName = "PDMS";
                if (attrData.IsArray)
                    foreach (JsonData attr in attrData)
                        AddGroupProperty(attr["name"].GetString(), attr["value"].GetString(), cName, item_id);
            }
        }

        /// <summary>
        /// Two spaces per level: level 3 gives six.
        /// </summary>
        private static string GetIndent(int level)
        {
            var res = "";
            for (var i = 0; i < level; ++i)
                res += "  ";

            return res;
        }

        public int StartEntity(JsonData jdata, ActionType actionType)
        {
            var item_id = StartEntity();

            ExportEntityAttributes(item_id, jdata, actionType);
            _evvirelIdGenerator?.PushPathItemFor(item_id, actionType);
            return item_id;
        }
    }
}
