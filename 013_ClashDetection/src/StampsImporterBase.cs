/*
 * Abstract Unity component for starting a preset import and exposing the presets being imported.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public abstract class StampsImporterBase : MonoBehaviour
{
    public abstract void ImportPresets(List<vim.MarkerPreset> presets);
    public abstract ReadOnlyCollection<vim.MarkerPreset> ImportingCollection { get; }
}
