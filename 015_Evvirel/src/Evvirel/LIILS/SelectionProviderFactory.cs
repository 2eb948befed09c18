using Autodesk.Navisworks.Api;
using static ralveto.Project;
using static vim.SearchProto;

namespace Evvirel.LIILS.Navisworks
{
    /// <summary>
    /// A selection item for a model item: its authoring tool id (found as the export finds it for the item's
    /// source type) under the link of the model it was exported in.
    /// </summary>
    public class Provider : SelectionStorageItemLIILSProvider<PermanentInstanceCadPartId, ModelItem>, ISelectionStorageItemLIILSProvider
    {
        public SelectionStorageItemLIILS Get()
        {
            return new SelectionStorageItemLIILS
            {
                authoring_tool_id = ClashUtils.TryFindAT_ID(ClashUtils.GetModelType(ObjectData), ObjectData),
                sceneBindUniqueId = SceneData.sceneBindUniqueId,
                cad_id = SceneData.cad_id,
                instance_cad_part_id = SceneData.instance_cad_part_id,
            };
        }

        internal static Provider Create(PermanentInstanceCadPartId sceneData, ModelItem item) =>
            new Provider { SceneData = sceneData, ObjectData = item };
    }

    public class SelectionProviderFactory : ISelectionStorageItemLIILSProviderFactory<PermanentInstanceCadPartId, ModelItem>
    {
        public ISelectionStorageItemLIILSProvider From(PermanentInstanceCadPartId sceneData, ModelItem item) => Provider.Create(sceneData, item);
    }
}
