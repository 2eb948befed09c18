// New in the build: written from its caller (ObjectsTree.ExpandToCurrentSelection, and the scene close and project unload that free it).
using System.Collections.Generic;
using EntityID = ralveto.Project.Props5.EntityID;

namespace V50
{
    /// <summary>
    /// The tree paths (root first, the entity last) of the objects selected in the scene, in the
    /// selection's order, for the objects tree to expand. The selection is read into a buffer that
    /// is kept between calls until ReleaseMemory.
    /// </summary>
    public class CurrentSelectionPathsCalculator
    {
        private List<EntityID> selected = new List<EntityID>();

        public List<List<EntityID>> GetPathsToExpandFromCurrentSelection()
        {
            var paths = new List<List<EntityID>>();
            var model = SceneBuilder.Instance?.TreeModel;
            if (model == null)
                return paths;
            selected.Clear();
            model.GetSelected(selected, 0, model.CountSelected);
            foreach (var entity in selected)
            {
                var path = model.GetPath(entity);
                if (path != null && path.Count > 0)
                    paths.Add(path);
            }
            return paths;
        }

        public void ReleaseMemory()
        {
            selected = new List<EntityID>();
        }
    }
}
