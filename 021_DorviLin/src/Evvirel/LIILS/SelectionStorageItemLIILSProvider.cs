/*
 * Generic base that stores the scene and object data derived providers read; only subclasses can
 * construct it.
 */
namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected const long InstanceCadPartIdMask = 4294967295;

        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
