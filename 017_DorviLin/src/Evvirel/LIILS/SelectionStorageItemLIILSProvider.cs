/*
 * Base class holding the scene and object data that subclasses read when building an item. Its
 * protected constructor lets only subclasses create instances.
 */
namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected const long InstanceCadPartIdMask = 0x00000000FFFFFFFF;
        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
