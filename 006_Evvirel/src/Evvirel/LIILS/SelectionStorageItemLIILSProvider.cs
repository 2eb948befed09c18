/*
 * Generic base holding one scene data value and one object data value; only derived classes can
 * construct it.
 */
using amazon.lib;
using csShared;
using ralveto;
using vim;

namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected SelectionStorageItemLIILSProvider() { }

        protected const long InstanceCadPartIdMask = 0xFFFFFFFF;
        protected TSceneData SceneData;
        protected TObjectData ObjectData;
    }
}
