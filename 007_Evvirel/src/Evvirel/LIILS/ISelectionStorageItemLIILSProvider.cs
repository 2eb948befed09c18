/*
 * A factory builds a provider from scene and object data, and that provider's Get returns one
 * SelectionStorageItemLIILS.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData,TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }

    public interface ISelectionStorageItemLIILSProvider
    {
        vim.SearchProto.SelectionStorageItemLIILS Get();
    }
}
