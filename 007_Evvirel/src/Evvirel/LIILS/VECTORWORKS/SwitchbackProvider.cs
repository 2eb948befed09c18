/*
 * Builds a SelectionStorageItemLIILS for one Vectorworks object id. ProviderFactory.From passes
 * the switchback link data and the id string to Provider.Create, which stores both in one shared
 * static Provider and returns it. Get then copies the id and, for model links, the link's ids.
 * Because every From call overwrites the same instance, Get has to run before the next From call.
 */
using System;
using ralveto.db;
using static vim.SearchProto;


namespace Evvirel.LIILS.VECTORWORKS
{
  using LIILProvider =
    Evvirel.LIILS.SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>;

  public class Provider :
    LIILProvider,
    ISelectionStorageItemLIILSProvider
  {
    public vim.SearchProto.SelectionStorageItemLIILS Get()
    {
      string string_id = ObjectData;
      vim.EntityPath.CreateFromAuthoringToolId(string_id);

      var res1 = new vim.SearchProto.SelectionStorageItemLIILS()
      {
        authoring_tool_id = string_id
      };

      // Only model links copy the link's scene bind id, cad id and instance part id; for other
      // link types the result carries just authoring_tool_id.
      if(SceneData.Link.Type == vim.SwitchbackLink.LinkType.Model)
      {
        res1.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
        res1.cad_id = SceneData.Link.LIIL.cad_id;
        res1.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
        // entity_id is always zero here, so the item is located through the link ids and the
        // authoring tool id.
        res1.entity_id = 0;
      }

      return res1;
    }


    internal static Provider Create(SwitchbackLinkData sceneData, string string_id)
    {
      ProviderCached.SceneData = sceneData;
      ProviderCached.ObjectData = string_id;
      return ProviderCached;
    }
    /// <summary>
    /// A single instance is shared by all callers of Create, so concurrent callers would overwrite
    /// each other's SceneData and ObjectData.
    /// </summary>
    static readonly private Provider ProviderCached = new Provider();
  }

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

  public class ProviderFactory
    : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
  {
    public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, string string_id)
    {
      return Provider.Create(switchbackLinkData, string_id);
    }

  }
}
