using Autodesk.AutoCAD.DatabaseServices;
using ralveto.db;
using vimexp;

namespace Evvirel
{
    public sealed partial class AutoCADEntityExport
    {
        /// <summary>
        /// An entity's name (its type and handle), its layer, and the properties AutoCAD shows for it
        /// (property sets, Plant 3D part data, Civil 3D part data).
        /// </summary>
        public void ExportEntityAttributes(int item_id, Entity entity)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, entity.GetType().Name + " [" + entity.Handle.ToString() + "]");
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, entity.GetType().Name);
            AddGroupProperty("Layer", entity.Layer, "General", item_id);
            GatherAutoCADProprtySet(entity, item_id);
            GetPlant3DEntityProperies(entity, item_id);
            if (entity is Autodesk.Civil.DatabaseServices.Part part)
                GettingPartData(part, item_id);
        }
    }
}
