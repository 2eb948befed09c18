using System.Collections.Generic;
using System.IO;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Writes the hierarchy's entities: models and attachments (scene nodes), levels, elements with
    /// their EC properties, and point clouds. Each StartEntity is closed by one DoneEntity. A level's
    /// path is its name, an element's adds its id (the authoring tool id switchback finds it by).
    /// </summary>
    public sealed class BentleyEntityExport : EntityExport
    {
        private readonly Stack<EntityPath> _path = new Stack<EntityPath>();

        public BentleyEntityExport(EntityStorage storage)
            : base(storage)
        {
        }

        public static BentleyEntityExport Create(EntityStorage storage)
        {
            return new BentleyEntityExport(storage);
        }

        /// <summary>
        /// The scene node of a model or of an attachment: its scene name and source file.
        /// </summary>
        public void ExportEntityAttributes(int item_id, DgnModel model, DgnAttachment attach = null)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Export.GetSceneName(model, attach));
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, model.GetDgnFile().GetFileName());
            AddGroupProperty("Model", model.ModelName, "General", item_id);
            if (attach != null)
                AddGroupProperty("Logical Name", attach.LogicalName, "General", item_id);
        }

        public void ExportEntityAttributesPQ(int item_id, DgnModel model, PointCloudQuery pq)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Export.GetPointCloudSceneName(model, pq));
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, pq.Description ?? model.GetDgnFile().GetFileName());
        }

        void PushPath(int item_id, HierarchyNodeType type, string authoringToolId, EntityPath path)
        {
            storage.StoreEvvirelParams(item_id, type, authoringToolId, path);
            _path.Push(path);
        }

        public new void DoneEntity()
        {
            _path.Pop();
            base.DoneEntity();
        }

        EntityPath Parent => _path.Count > 0 ? _path.Peek() : null;

        public int StartEntity(string layer_name)
        {
            int item_id = StartEntity();
            ExportCategoryAttributes(item_id, layer_name, "Level");
            PushPath(item_id, HierarchyNodeType.Layer, null, Parent == null ? EntityPath.CreateFromName(layer_name) : Parent.AppendName(layer_name));
            return item_id;
        }

        public int StartEntity(LevelHandle level)
        {
            return StartEntity(level.Name);
        }

        /// <summary>
        /// An element: "type [id]" as its name, its type, level and description, and the values
        /// of each of its EC instances under the instance's class.
        /// </summary>
        public int StartEntity(Element element)
        {
            int item_id = StartEntity();
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, element.TypeName + " [" + element.ElementId.ToString() + "]");
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, element.TypeName);
            AddGroupProperty("Element Id", element.ElementId.ToString(), "General", item_id);
            LevelHandle level = element.DgnModel.GetFileLevelCache().GetLevel(element.LevelId, false);
            AddGroupProperty("Level", level.Name, "General", item_id);
            AddGroupProperty("Description", element.Description, "General", item_id);
            foreach (var instance in DgnECManager.Manager.GetElementProperties(element, ECQueryProcessFlags.SearchAllClasses))
                foreach (var value in instance.Values)
                    AddGroupProperty(value.Key, value.Value, instance.ClassName, item_id);
            string id = element.ElementId.ToString();
            PushPath(item_id, HierarchyNodeType.Geometry, id, Parent == null ? EntityPath.CreateFromAuthoringToolId(id) : Parent.AppendAuthoringToolId(id));
            return item_id;
        }

        public int StartEntityPQ(PointCloudQuery pq)
        {
            int item_id = StartEntity();
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, Path.GetFileName(pq.Description ?? "Point Cloud"));
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Point Cloud");
            string name = Path.GetFileName(pq.Description ?? "Point Cloud");
            PushPath(item_id, HierarchyNodeType.Geometry, null, Parent == null ? EntityPath.CreateFromName(name) : Parent.AppendName(name));
            return item_id;
        }
    }
}
