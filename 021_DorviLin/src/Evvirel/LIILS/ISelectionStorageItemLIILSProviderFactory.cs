/*
 * Builds a selection-storage provider from one scene value and one object value.
 */
namespace Evvirel.LIILS {
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData> {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
