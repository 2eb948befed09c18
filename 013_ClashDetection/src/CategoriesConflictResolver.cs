/*
 * Handles import conflicts where an incoming category has the same name as an existing one. The
 * user can skip the category together with its child templates, or import it under a generated
 * name. GetConflictData builds the localized dialog texts. ResolveConflictInternal renames the
 * incoming preset in place and returns it.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using vim;

public sealed class CategoriesConflictResolver : PresetsConflictResolver
{
    [SerializeField] 
    private StampsImporterBase _stampsImporter;

    protected override StampsPresetConflictData GetConflictData(StampPresetConflict conflict)
    {
        var newCategoryName = GetUniqueCategoryName(conflict.ConflictedPreset.title);
        // Counts the importing entries whose ParentGUID equals the conflicting category's GUID;
        // the number appears in the skip text.
        var childrenTemplatesCount = _stampsImporter.ImportingCollection.Count(x => Equals(
            conflict.ConflictedPreset.GUID, 
            x.ParentGUID));


        var localization = Daltalia.Localization.LocalizationImpl.Instance;

        return new StampsPresetConflictData
        {
            ConflictTitle = localization.Localize("There is already category with the same name"),
            SkipText = string.Format(localization.Localize("<b>Skip</b> (new) {0} and {1} child Templates"), conflict.ConflictedPreset.title, childrenTemplatesCount),
            ImportText = string.Format(localization.Localize("<b>Import</b> (new) {0} <b>as</b> {1}"), conflict.ConflictedPreset.title, newCategoryName),
            ConflictText = conflict.ConflictedPreset.title,
            ApplyToAllText = localization.Localize("Apply the similar choice for the next {0} category conflicts")
        };
    }
    
    protected override MarkerPreset ResolveConflictInternal(StampPresetConflict conflict)
    {
        conflict.ConflictedPreset.title = GetUniqueCategoryName(conflict.ConflictedPreset.title);
        return conflict.ConflictedPreset;
    }

    /// <summary>
    /// Appends 1, 2, 3 and so on to the old name until the result is not among the current category
    /// names. For example, if Walls1 exists and Walls2 does not, Walls gives Walls2. Because the
    /// suffix starts at 1, the old name is never returned unchanged, and the loop stops once the
    /// counter reaches int.MaxValue.
    /// </summary>
    private string GetUniqueCategoryName(string oldName)
    {
        var existingCategoriesNames = new HashSet<string>(LSingleton<Stamps>.Instance.GetCategories().Select(x => x.nameStr));
        var i = 1;
        string newCategoryName;
        do
        {
            newCategoryName = oldName + i;
            ++i;
        } while (existingCategoriesNames.Contains(newCategoryName) && i != int.MaxValue);

        return newCategoryName;
    }
}
