/*
 * Turns an AutoCAD entity and its switchback link into a selection-storage item.
 * ProviderFactory.From is the entry point: it builds a Provider holding both values. Get then
 * copies the entity handle, and for model links the link's scene ids, into a new item.
 */
using Autodesk.AutoCAD.DatabaseServices;
using static vim.SearchProto;

namespace Evvirel.LIILS.AUTOCAD
{
    /// <summary>Pairs a switchback link with the drawing's name.</summary>
    public readonly struct SwitchbackLinkData
    {
        public readonly vim.SwitchbackLink Link;
        public readonly string DocumentId;

        public SwitchbackLinkData(vim.SwitchbackLink link, string documentId)
        {
            Link = link;
            DocumentId = documentId;
        }
    }

    /// <summary>A selection item for an entity: its handle is the authoring tool id the export stored.</summary>
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, ObjectId>, ISelectionStorageItemLIILSProvider
    {
        /// <summary>
        /// authoring_tool_id is always the string of the entity handle. The three link ids are
        /// copied only for a non-null link of type Model and stay at their defaults otherwise.
        /// </summary>
        public SelectionStorageItemLIILS Get()
        {
            var destination = new SelectionStorageItemLIILS { authoring_tool_id = ObjectData.Handle.ToString() };
            if (SceneData.Link != null && SceneData.Link.Type == vim.SwitchbackLink.LinkType.Model)
            {
                destination.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                destination.cad_id = SceneData.Link.LIIL.cad_id;
                destination.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
            }
            return destination;
        }

        /// <summary>
        /// Sets the base class's SceneData and ObjectData; From is the only caller shown.
        /// </summary>
        internal static Provider Create(SwitchbackLinkData sceneData, ObjectId identifier) =>
            new Provider { SceneData = sceneData, ObjectData = identifier };
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ObjectId>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, ObjectId identifier) => Provider.Create(switchbackLinkData, identifier);
    }
}
