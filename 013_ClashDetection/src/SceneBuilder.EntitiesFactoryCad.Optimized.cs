// New in the build: written from its one caller, TreeModelScene.Extensions' GetStatesModels (the states of the CAD
// factories' optimized objects, for the flash support).
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// A CAD factory's optimized objects: their states, and the selected ones whose hiding is delayed.
    /// </summary>
    private class OptimizedObjects
    {
        public ArrayStates objStates;
        public ArrayStates delayHide_SelectedElements;
    }

    private partial class EntitiesFactoryCad
    {
        /// <summary>
        /// This factory keeps no optimized objects: null, which GetStatesModels skips.
        /// </summary>
        public OptimizedObjects GetOptimized()
        {
            return null;
        }
    }
}

internal static class OptimizedObjectsExtensions
{
    /// <summary>
    /// A new array of the states set both here and in the delayed selection.
    /// </summary>
    public static ArrayStates GetArrayIntersectDelayableSelection(this ArrayStates states, ArrayStates delayedSelection)
    {
        var intersection = new ArrayStates(states.Count);
        intersection.Set(states);
        intersection.AND(delayedSelection);
        return intersection;
    }
}
