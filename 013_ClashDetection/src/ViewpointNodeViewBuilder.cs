/*
 * Maps a node type id to a pooled view. Start creates pools for both prefabs, which Build's Spawn
 * calls rely on. Catalog and fake-catalog ids get a catalog view, item ids get a leaf view, and
 * any other id, including unknown ones, yields null.
 */
using UnityEngine;
using documents;
using static aux.EnumUtil;

public sealed class ViewpointNodeViewBuilder : NodeViewBuilder
{
  [SerializeField] ViewpointNodeView leafPrefab;
  [SerializeField] CatalogViewpointNodeView catalogPrefab;

  protected override void Start ()
  {
    ObjectPoolExtensions.CreatePool(leafPrefab);
    ObjectPoolExtensions.CreatePool(catalogPrefab);
  }

  public override NodeView Build (int viewId)
  {
    switch (viewId.FromInt(DocumentNodeTypeEnum.Unknown))
    {
      case DocumentNodeTypeEnum.Catalog:
      case DocumentNodeTypeEnum.FakeCatalog:
        return (CatalogViewpointNodeView)catalogPrefab.Spawn();

      case DocumentNodeTypeEnum.Item:
        return (ViewpointNodeView)leafPrefab.Spawn();

      default: return null;
    } // switch by type
  }
} // ViewpointNodeViewBuilder
