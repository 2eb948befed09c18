/*
 * Starts a storage entity for an FBX scene node and tags it with the node's name and the fixed
 * type "FBX Element". When an id generator exists for the storage, it also pushes a path item
 * linking the entity id to the node.
 */
using FbxWrapper;
using vimexp;
using vim;
using ralveto.db;

namespace ImportFBX
{
    public sealed class FBXEntityExport : EntityExport
    {
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public FBXEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public void ExportEntityAttributes(int item_id, SceneNode node)
        {
            storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, node.Name);
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, "FBX Element");
        }

        public int StartEntity(SceneNode modelItem)
        {
            var item_id = base.StartEntity();

            ExportEntityAttributes(item_id, modelItem);
            _evvirelIdGenerator?.PushPathItemFor(item_id, modelItem);
            return item_id;
        }
    }
}
