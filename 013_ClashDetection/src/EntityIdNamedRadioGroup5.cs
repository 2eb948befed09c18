/*
 * Radio group of EntityIdNamed entries that can fit its holder width to the widest entry, clamped
 * between the group's minimum and maximum holder widths.
 */
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

public sealed class EntityIdNamedRadioGroup5 : ui5.DynamicRadioGroupBase5<EntityIdNamed, EntityIdNamedComboboxItemView>
{
    #region Vars

    [Space]
    [SerializeField]
    private bool changeHolderWidth = true;

    #endregion

    #region BaseRadioGroup5

    protected override float EstimateWidth(IReadOnlyCollection<EntityIdNamed> models)
    {
        if (!changeHolderWidth) return base.EstimateWidth(models);

        // Example: min 100, max 300 and entries of 150 and 420 give max(100, 150, 420) = 420, then
        // min(420, 300) = 300. Null or empty models give 100.
        var w = minHolderWidth;

        if (models != null)
        {
            foreach (var model in models)
            {
                // Estimates come from the prefab, so no entry views need to exist yet.
                var estimatedItemW = itemViewPrefab.EstimateWidth(model);
                w = Mathf.Max(w, estimatedItemW);
            }
        }

        return Mathf.Min(w, maxHolderWidth);
    }

    #endregion
}
