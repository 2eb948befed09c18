/*
 * Builds a selection storage item from a switchback link and an authoring-tool id string. It
 * copies the link's scene binding, CAD and instance part ids only when the link is of model type.
 * Create hands out one shared static instance and overwrites its data on every call, so a provider
 * obtained earlier reads whatever the latest call stored.
 */
using static vim.SearchProto;

using vimexp;

namespace Evvirel.LIILS.BENTLEY
{
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>, ISelectionStorageItemLIILSProvider
    {
        public SelectionStorageItemLIILS Get()
        {
            string v4_authoring_tool_id = ObjectData;
            vim.EntityPath entity_path = vim.EntityPath.CreateFromAuthoringToolId(v4_authoring_tool_id);

            SelectionStorageItemLIILS destination = new SelectionStorageItemLIILS()
            {
                authoring_tool_id = v4_authoring_tool_id,
            };

            //Switchback IDs needed for LIILS links.
            //We assume there is one scene per scene id...
            if (SceneData.Link.Type == vim.SwitchbackLink.LinkType.Model)
            {
                destination.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                destination.cad_id = SceneData.Link.LIIL.cad_id;
                destination.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                // For model links the entity id is always written as zero; other link types skip
                // all four of these assignments.
                destination.entity_id = 0; // entity_id
            }

            return destination;
        }

        static readonly Provider ProviderCached = new Provider();

        internal static Provider Create(SwitchbackLinkData sceneData, string identifier)
        {
            ProviderCached.SceneData = sceneData;
            ProviderCached.ObjectData = identifier;
            return ProviderCached;
        }
    }
}
