/*
 * Maps model items to the levels of the Navisworks grid system that belongs to them. The
 * constructor walks the active document's model tree and matches each node that has a model
 * against the next unmatched grid system, comparing the grid's display name with names derived
 * from the model's source file. A match stores the node's InstanceHashCode against the grid name
 * and that grid's levels. A stack of per-depth dictionaries records names already claimed, so
 * duplicate file names get distinct suggestions. GetLevelsByModelId reads the stored maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.IO;
using Autodesk.Navisworks.Api;

namespace Evvirel
{
    public class NavisworksLevels
    {
        private readonly Dictionary<int, string> _gridNameByModelHash = new Dictionary<int, string>();
        private readonly Dictionary<string, vim.LevelDefCollection> _levelsByGridName = new Dictionary<string, vim.LevelDefCollection>();

        private NavisworksLevels(ProgressBar exportProgress)
        {
            try
            {
                var grids = Autodesk.Navisworks.Api.Application.ActiveDocument.Grids;
                if (grids == null) { return; }

                var gridEnumerator = grids.Systems.GetEnumerator();
                var gridsExist = gridEnumerator.MoveNext();

                var namingStack = new Stack<Dictionary<string, int>>();
                // This first dictionary serves the root level, and a node's push serves its
                // children, so the top dictionary is shared by the current node and its siblings.
                namingStack.Push(new Dictionary<string, int>());

                var scale = Utils.GetScale();
                var traverse = new ModelItemTreeTraverser(Autodesk.Navisworks.Api.Application.ActiveDocument.Models.RootItems);
                traverse.OnNodeEnter += modelItem =>
                {

                    if ( !modelItem.HasModel ) { return false;  }

                    // Grid systems are matched strictly in enumeration order. Only the current one
                    // is tried, and it advances after a match, which clears gridsExist once none
                    // remain.
                    var gs = gridEnumerator.Current;

                    if (CompareModelItemAndGridSystem(modelItem, gs, namingStack))
                    {
                        _gridNameByModelHash[modelItem.InstanceHashCode] = gs.DisplayName;
                        _levelsByGridName[gs.DisplayName] = GridSystemLevels(gs, scale);
                        gridsExist = gridEnumerator.MoveNext();
                    }

                    namingStack.Push(new Dictionary<string, int>());

                    return true;
                };
                traverse.OnNodeLeave += () => namingStack.Pop();
                // The walk stops once every grid system is matched or the progress bar reports
                // cancellation.
                traverse.Traverse(() => !gridsExist || exportProgress?.isCanceled == true);
            }
            catch( Exception ex )
            {
                // Failures are only logged, and the maps keep whatever was matched before the
                // exception.
                amazon.lib.Log.WriteError( "Getting levels ", ex );
            }
        }

        /// <summary>
        /// Claims a name at each level. The top dictionary pairs with the node, the next with its
        /// parent, and so on, and each stores the first unclaimed suggestion against that item's
        /// hash.
        /// </summary>
        private void WriteToNamingStack(ModelItem modelItem, bool withExt, Stack<Dictionary<string, int>> namingStack)
        {
            var hierarchyIt = GetHierarchy(modelItem).GetEnumerator();
            var nameIt = SuggestedGridSystemName(modelItem, withExt, namingStack).GetEnumerator();
            nameIt.MoveNext();

            foreach (var item in namingStack)
            {
                if (!hierarchyIt.MoveNext()) { break; }

                // The suggestions never run out, so this loop finds a free name. nameIt is not
                // reset, so a name skipped at a deeper level stays skipped above it.
                while (item.ContainsKey(nameIt.Current)) { nameIt.MoveNext(); }

                item[nameIt.Current] = hierarchyIt.Current.InstanceHashCode;
            }
        }

        private bool CompareModelItemAndGridSystem(ModelItem modelItem, GridSystem gs, Stack<Dictionary<string, int>> namingStack)
        {
            if (gs == null || modelItem == null || modelItem.Model == null) { return false; }

            // The first pass compares the file name with its extension, and the second pass
            // compares it without.
            foreach (bool withExt in new [] {false, true })
            {
                foreach (var name in SuggestedGridSystemName(modelItem, withExt, namingStack))
                {
                    if (name == gs.DisplayName)
                    {
                        WriteToNamingStack(modelItem, withExt, namingStack);
                        return true;
                    }

                    // Later suggestions only step past names already in _levelsByGridName, so a
                    // free name ends the pass. For a second model from a.nwc, "a.nwc" is taken, so
                    // the next suggestion is tried.
                    if (!_levelsByGridName.ContainsKey(name)) { break; }
                }
            }

            return false;
        }

        private List<ModelItem> GetHierarchy(ModelItem modelItem)
        {
            var path = new List<ModelItem>{ modelItem };
            for(ModelItem parent = modelItem.Parent; parent != null; parent = parent.Parent)
            {
                path.Add(parent);
            }

            return path;
        }

        private IEnumerable<string> SuggestedGridSystemName(ModelItem modelItem, bool withExt, Stack<Dictionary<string, int>> namingStack)
        {
            var fullPath = modelItem.Model.SourceFileName;
            var fileName = withExt ? Path.GetFileNameWithoutExtension(fullPath) : Path.GetFileName(fullPath);
            yield return fileName;

            var appendix = "";
            var hierarchy = GetHierarchy(modelItem);
            var namingHierarchy = namingStack.ToList();
            var hIt = hierarchy.GetEnumerator();
            // Walks the naming levels top first beside the node's ancestors. Where a level holds
            // the current name for a different item, that item's DisplayName is appended, so
            // "a.nwc" becomes "a.nwc (Floor)".
            foreach ( var items in namingHierarchy )
            {
                if (!hIt.MoveNext()) { break; }

                if (items.TryGetValue(fileName + appendix, out int modelItemHash) && modelItemHash != hIt.Current.InstanceHashCode)
                {
                    appendix += " (" + hIt.Current.DisplayName + ")";
                    yield return fileName + appendix;
                }
            }

            // This yields endless numbered fallbacks such as "a.nwc (1)", so callers must stop
            // enumerating.
            for (var i = 1; true; ++i) { yield return fileName + appendix + string.Format( " ({0})", i); }
        }

        private vim.LevelDefCollection GridSystemLevels(GridSystem gs, double scale)
        {
            var levels = gs.Levels;
            var numLevels = levels.Count;
            var levelsList = new List<vim.LevelDef>(numLevels);

            for ( int i = 0; i < numLevels; i++)
            {
                var gridLevel = levels[i];
                var name = gridLevel.DisplayName;
                // The elevation is divided by Utils.GetScale(), so 10 with scale 2 gives 5.
                levelsList.Add(new vim.LevelDef
                {
                    id = name,
                    name = name,
                    elevation = (float)(gridLevel.Elevation/scale)
                });
            }

            return new vim.LevelDefCollection
            {
                levels = levelsList
            };
        }

        /// <summary>
        /// Returns null, with gridSystemName also null, when no grid system was matched for this
        /// InstanceHashCode.
        /// </summary>
        public vim.LevelDefCollection GetLevelsByModelId(int modelId, out string gridSystemName)
        {
            _gridNameByModelHash.TryGetValue(modelId, out gridSystemName);
            if (gridSystemName != null && _levelsByGridName.TryGetValue(gridSystemName, out var levels))
            {
                return levels;
            }

            return null;
        }

        public static NavisworksLevels Export(ProgressBar exportProgress)
        {
            return new NavisworksLevels(exportProgress);
        }
    }
}
