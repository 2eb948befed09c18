using vim.SearchProto;

namespace Evvirel.LIILS
{
  /// <summary>
  /// Base class for providers of vim.SearchProto.SelectionStorageItemLIILS object values
  /// It allows getting SelectionStorageItemLIILS values for particular data objects and stores class/global data of scene
  /// </summary>
  /// <typeparam name="TSceneData">global data which independent on object</typeparam>
  /// <typeparam name="TObjectData">object of CAD-format data type</typeparam>
  public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
  {
    /// <summary>
    /// Mask of the lower 32 bits of instance_cad_part_id
    /// </summary>
    protected const long InstanceCadPartIdMask = 0xFFFFFFFF;

    /// <summary>
    /// The scene data object
    /// </summary>
    protected TSceneData SceneData;

    /// <summary>
    /// The CAD data object
    /// </summary>
    protected TObjectData ObjectData;

    protected SelectionStorageItemLIILSProvider()
    {
    }
  }
}
