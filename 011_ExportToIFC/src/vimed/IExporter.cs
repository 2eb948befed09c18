using System.Collections.Generic;
using vim;

namespace vimed
{
    /// <summary>
    /// What a converted scene part feeds while it loads (CadPart.Load): its meshes and how many meshes and objects
    /// to expect.
    /// </summary>
    public interface IExportHandler
    {
        void OnSetMeshCount(int count);
        bool OnMeshData(Fragment mesh);
        void OnSetObjectsCount(int count);
    }

    /// <summary>
    /// What Reader.Parse feeds, scene by scene: begin, the part's meshes, levels, grids, composite objects, objects,
    /// end. IsCancel is checked between the steps.
    /// </summary>
    public interface IExporter : IExportHandler
    {
        bool IsCancel { get; }
        bool OnSceneBegin(SceneInst sceneInst, double unit_scale);
        bool OnLevels(Dictionary<string, LevelDef> levels);
        bool OnGrids(List<List<GridDef>> gridModels);
        void ProcessCompositeObject(IObject hierarchyItem);
        bool OnObject(IObject obj);
        bool OnSceneEnd(SceneInst sceneInst);
    }
}
