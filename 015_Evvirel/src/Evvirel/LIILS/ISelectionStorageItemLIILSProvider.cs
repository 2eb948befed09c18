/*
 * A factory builds a provider from scene and object data, and the provider's Get then returns the
 * SelectionStorageItemLIILS.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        vim.SearchProto.SelectionStorageItemLIILS Get();
    }
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
