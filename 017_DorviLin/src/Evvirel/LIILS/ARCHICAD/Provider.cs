/*
 * Builds a selection storage item for an ARCHICAD switchback object. The authoring tool id string
 * is copied in every time, and for model links the scene bind, CAD and part ids are also copied
 * from the link.
 */
using vim;
using static vim.SearchProto;

namespace Evvirel.LIILS.ARCHICAD
{
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>, ISelectionStorageItemLIILSProvider
    {
        public SelectionStorageItemLIILS Get()
        {
            string id = ObjectData;

            EntityPath entityPath = EntityPath.CreateFromAuthoringToolId(id);

            SelectionStorageItemLIILS result = new SelectionStorageItemLIILS
            {
                authoring_tool_id = id
            };

            if (SceneData.Link.Type == SwitchbackLink.LinkType.Model)
            {
                result.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                result.cad_id = SceneData.Link.LIIL.cad_id;
                result.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                result.entity_id = 0;
            }

            return result;
        }

        /// <summary>
        /// Create reuses this one shared instance and overwrites its data, so every provider handed
        /// out is the same object. Call Get before the next Create replaces that data.
        /// </summary>
        static readonly Provider ProviderCached = new Provider();
        internal static Provider Create(SwitchbackLinkData sceneData, string string_id)
        {
            ProviderCached.SceneData = sceneData;
            ProviderCached.ObjectData = string_id;
            return ProviderCached;
        }
    }
}
