/*
 * A factory turns scene data and object data into a provider, whose Get yields one
 * SelectionStorageItemLIILS.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
  public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
  {
    ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
  }

  public interface ISelectionStorageItemLIILSProvider
  {
    SelectionStorageItemLIILS Get();
  }
}
