/*
 * Splits incoming presets into conflicts and non-conflicts by checking each node preset's
 * abbreviation against the abbreviations of the current stamps.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using aux;

using vim;

[CreateAssetMenu(menuName = "Stamps/Scriptable Objects/StampPresetsConflictFinder")]
public sealed class StampPresetsConflictFinder : PresetConflictFinder
{
    public override List<StampPresetConflict> GetConflicts(List<MarkerPreset> presets, out List<MarkerPreset> nonConflictedPreset)
    {
        var stamps = LSingleton<Stamps>.Instance.GetStamps();

        nonConflictedPreset = new List<MarkerPreset>();

        var conflicts = new List<StampPresetConflict>();

        // Only presets whose Role is Node are checked. Any other preset ends up in neither the
        // conflicts nor the non-conflicted list.
        foreach (var stampPreset in presets.Where(x => x.Role == MarkerPreset.NodeRole.Node))
        {
            // Exact, case-sensitive match on the abbreviation. Incoming presets are compared only
            // with existing stamps, not with one another.
            var targetStamp = stamps.Find(x => string.Equals(stampPreset.stamp_abbr, x.ABR));
            if (targetStamp != null)
            {
                // The pair stores the existing stamp's preset first and the incoming preset
                // second.
                var stampConflict = new StampPresetConflict(targetStamp.vimStampData, stampPreset);
                conflicts.Add(stampConflict);
            }
            else
            {
                nonConflictedPreset.Add(stampPreset);
            }
        }

        return conflicts;
    }
}
