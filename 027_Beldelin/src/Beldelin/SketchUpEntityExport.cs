/*
 * Extends EntityExport so that each started entity also gets name and type attributes and an id
 * path from EvvirelIdGenerator. StartEntity and DoneEntity must be called in pairs. Each call
 * changes the base entity stack and the generator's path stacks together.
 */
using System.IO;
using ralveto.db;
using vimexp;

namespace Beldelin
{
    public sealed class SketchUpEntityExport : EntityExport
    {
        public static SketchUpEntityExport Create(EntityStorage storage)
        {
            return new SketchUpEntityExport(storage);
        }

        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public SketchUpEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        /// <summary>
        /// Project attributes are the bare file name, the full source path, the type "Group", and
        /// the Date and Time properties in the current culture's short formats.
        /// </summary>
        public void ExportEntityAttributes(int item_id, SKP_Project skp)
        {
            // For example, the path "models/house.skp" gives the name "house".
            string sName = Path.GetFileName(Path.GetFileNameWithoutExtension(skp.path));
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, sName);
            storage.AddAttribute(item_id, EntityAttributes.NwSourceFileNameAttrib, skp.path);

            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Group");

            AddGroupProperty("Date", skp.sceneDate.ToShortDateString(), null, item_id);
            AddGroupProperty("Time", skp.sceneDate.ToShortTimeString(), null, item_id);
        }

        public void ExportEntityAttributes(int item_id, SKP_H skp)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, skp.name);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "Object");
        }

        /// <summary>
        /// The base id is created first, so the attributes and the id path are stored under the new
        /// entity.
        /// </summary>
        public int StartEntity(SKP_H skp)
        {
            int entityId = StartEntity();

            ExportEntityAttributes(entityId, skp);

            _evvirelIdGenerator?.PushPathItemFor(entityId, skp);

            return entityId;
        }
        private void ExportPropertyAttributes(int item_id, Attrib att, string pValue)
        {
            storage.AddAttribute(item_id, att, pValue);
        }

        /// <summary>
        /// The base entity is closed before the path is popped, so the two stacks stay the same
        /// depth.
        /// </summary>
        public void DoneEntity()
        {
            base.DoneEntity();

            _evvirelIdGenerator?.PopPathItem();
        }
    }
}
