/*
 * Provider turns a SwitchbackLinkData and a Revit ElementId into a SelectionStorageItemLIILS.
 * ProviderFactory.From returns one cached Provider after overwriting its SceneData and ObjectData.
 * Every caller therefore shares a single instance, and Get should run before the next From call,
 * or it reports the newer arguments.
 */
using System;
using Autodesk.Revit.DB;

namespace RevitToBeldelin.LIILS
{
    public class Provider : Evvirel.LIILS.SelectionStorageItemLIILSProvider<SwitchbackLinkData, ElementId>,
        Evvirel.LIILS.ISelectionStorageItemLIILSProvider
    {
        private static readonly Provider ProviderCached = new Provider();

        /// <summary>
        /// authoring_tool_id is the ElementId's string form. The scene fields and entity_id, which
        /// is the entity path's Hash cast to long, are filled only for links of type Lil.
        /// </summary>
        public vim.SearchProto.SelectionStorageItemLIILS Get()
        {
            var revitModelCode = ObjectData.ToString();
            var ep = vim.EntityPath.CreateFromAuthoringToolId(revitModelCode);
            var lil = new vim.SearchProto.SelectionStorageItemLIILS {authoring_tool_id = revitModelCode};
            if (SceneData.Link.Type == vim.SwitchbackLink.LinkType.Lil)
            {
                lil.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                lil.cad_id = SceneData.Link.LIIL.cad_id;
                lil.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                lil.entity_id = (long)ep.Hash;
            }
            return lil;
        }

        internal static Provider Create(SwitchbackLinkData sceneData, ElementId objectData)
        {
            // Mutates the shared instance instead of allocating, so any provider returned earlier
            // changes along with it.
            ProviderCached.SceneData = sceneData;
            ProviderCached.ObjectData = objectData;
            return ProviderCached;
        }
    }

    public class ProviderFactory : Evvirel.LIILS.ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ElementId>
    {
        public Evvirel.LIILS.ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, ElementId elementId)
        {
            return Provider.Create(switchbackLinkData, elementId);
        }
    }

    /// <summary>
    /// Immutable wrapper that passes the link into the generic provider types.
    /// </summary>
    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link)
        {
            Link = link;
        }

        public vim.SwitchbackLink Link { get; }
    }
}
