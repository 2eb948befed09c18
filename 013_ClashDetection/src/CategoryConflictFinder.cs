/*
 * Splits the incoming folder presets into two groups. A preset whose title matches an existing
 * category name becomes a conflict paired with that category's data; every other folder preset
 * goes to nonConflictedPreset. Presets with any other role appear in neither list.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using vim;

[CreateAssetMenu(menuName = "Scriptable Objects/Stamps/CategoryConflictFinder")]
public sealed class CategoryConflictFinder : PresetConflictFinder
{
    public override List<StampPresetConflict> GetConflicts(List<MarkerPreset> presetsList,
        out List<MarkerPreset> nonConflictedPreset)
    {
        var categories = LSingleton<Stamps>.Instance.GetCategories();
        nonConflictedPreset = new List<MarkerPreset>();
        var conflicts = new List<StampPresetConflict>();
        foreach (var preset in presetsList.Where(x => x.Role == MarkerPreset.NodeRole.Folder))
        {
            // The comparison is an exact, case-sensitive match, and the first matching category is
            // used.
            var category = categories.Find(x => string.Equals(x.nameStr, preset.title));
            if (category != null)
            {
                conflicts.Add(new StampPresetConflict(category.TryGetVimData(), preset));
            }
            else
            {
                nonConflictedPreset.Add(preset);
            }
        }

        return conflicts;
    }
}
