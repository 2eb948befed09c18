/*
 * A provider returns one SelectionStorageItemLIILS from Get, and a factory builds such a provider
 * from scene data and object data of its generic types.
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
