using System;
using vim.SearchProto;

namespace Evvirel.LIILS
{
    /// <summary>
    /// Provider of <see cref="SelectionStorageItemLIILS"/>.
    /// It performs lazy harvesting of data.
    /// Advised to create an instance in the stage of object discovery and
    /// abort/initialize indexing in the stage of real data access.
    /// </summary>
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }

    /// <summary>
    /// Factory of <see cref="ISelectionStorageItemLIILSProvider"/>s.
    /// Abstract from CAD application.
    /// </summary>
    /// <typeparam name="TSceneData">Scene data holder</typeparam>
    /// <typeparam name="TObjectData">Object data holder</typeparam>
    public interface ISelectionStorageItemLIILSProviderFactory<TSceneData, TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }


    /// <summary>
    /// Base for providers over one scene and object pair.
    /// </summary>
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        /// <summary>
        /// Instance Cad part ID mask.
        /// The numeric value signals that each 32-bit block
        /// contains ID of CAD part/entity, while the lower block is used
        /// to distinguish each instance of the CAD part.
        /// In other words, whereever there is instancing the lower CAD part ID
        /// is replced with a number having all bits set to 1b.
        /// The resulted ID is called as
        /// <example>
        /// K = (I &lt;&lt; 32) | M and
        /// I = (K &gt;&gt; 32) &amp; 4294967295
        /// </example>
        /// where I is CAD part ID, M is a mask == 4294967295UL.
        /// </summary>
        protected const long InstanceCadPartIdMask = 4294967295L;

        protected TSceneData SceneData;

        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {

        }
    }
}
