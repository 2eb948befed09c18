/*
 * Asset contract that splits presets into conflicts and an output list of conflict-free ones.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;

public abstract class PresetConflictFinder : ScriptableObject
{
	public abstract List<StampPresetConflict> GetConflicts(List<MarkerPreset> presets, out List<MarkerPreset> nonConflictedPreset);
}
