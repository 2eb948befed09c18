/*
 * Declares a generic factory building a provider from scene and object data.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
