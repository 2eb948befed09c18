/*
 * Makes a provider from one scene-data value and one object-data value.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{

    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
