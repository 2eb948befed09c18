/*
 * Creates a provider from a scene value and a per-object value.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
