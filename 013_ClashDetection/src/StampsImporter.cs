/*
 * Imports a batch of marker presets in two phases: category presets first, then stamp presets. In
 * each phase, presets without conflicts are added at once and the conflicts go to a resolver
 * assigned in the inspector. The resolvers report back through the events wired in Awake. The
 * stamp phase starts only when the category resolver finishes with success, and it leaves out
 * stamps whose parent category was skipped. The importing list stays exposed through
 * ImportingCollection until the stamp resolver finishes or category resolution fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

public sealed class StampsImporter : StampsImporterBase
{
    [SerializeField] PresetConflictFinder _сategoryConflictFinder;
    [SerializeField] PresetConflictFinder _satampConflictFinder;
    [SerializeField] PresetsConflictResolver _сategoryResolver;
    [SerializeField] PresetsConflictResolver _stampResolver;

    private List<vim.MarkerPreset> _importingPresetsList;
    private List<vim.MarkerPreset> _stampsPresetsList;
    private List<vim.MarkerPreset> _categoriesPresetsList;

    /// <summary>
    /// GUIDs of the category presets skipped during resolution; the stamp phase leaves out every
    /// stamp whose ParentGUID is in this set.
    /// </summary>
    private HashSet<Guid> _skipedCategoriesIds = new HashSet<Guid>();

    #region UNITY_CALLBACKS
    private void Awake()
    {
        _сategoryResolver.ResolutionCompleteEvent += CategoriesResolvedHandler;
        _сategoryResolver.ConflictResolvedEvent += CategoryConflictResolvedHandler;

        _stampResolver.ConflictResolvedEvent += StampConflictResolvedHandler;
        _stampResolver.ResolutionCompleteEvent += StampConflictResolvedHandler;
    }
    #endregion UNITY_CALLBACKS

    /// <summary>
    /// Null while no import is running; otherwise a read-only view over the list passed to
    /// ImportPresets.
    /// </summary>
    public override ReadOnlyCollection<vim.MarkerPreset> ImportingCollection
    {
        get
        {
            if (_importingPresetsList == null)
                return null;

            return _importingPresetsList.AsReadOnly();
        }
    }

    public override void ImportPresets(List<vim.MarkerPreset> presets)
    {
        // A null or empty batch leaves the importer untouched, so no resolver events follow.
        if (presets == null || presets.Count == 0)
            return;

        _importingPresetsList = presets;

        StampsHelper.AssignNewGuids(presets, out _categoriesPresetsList, out _stampsPresetsList);

        // Categories without conflicts are added right away, while the conflicting ones wait for
        // the resolver.
        var confilicts = _сategoryConflictFinder.GetConflicts(_categoriesPresetsList, out var notConflited);
        foreach (var categoryAdded in notConflited)
        {
            TryAddTagsFromPreset(categoryAdded);
        }
        vim.Marker.api.Presets.Add(notConflited);

        //In case conflict resolver uses skip functionality, skip all childern of skipped parents
        _skipedCategoriesIds.Clear();
        _сategoryResolver.ResolveConflicts(confilicts);
    }

    private void TryAddTagsFromPreset(vim.MarkerPreset preset)
    {
        // Tags are created only while the global create-tag flag is on.
        if(GlobalObservers.isCreateTagOperationEnabled.Value)
        {
            aux.Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(preset.tags);
        }
    }

    #region RESOLVER_CALLBACKS
    /// <summary>
    /// Completion of the stamp resolver ends the import, whether it succeeded or not.
    /// </summary>
    private void StampConflictResolvedHandler(bool success)
    {
        StopImportProcess();
    }

    private void StampConflictResolvedHandler(vim.MarkerPreset resolvedPreset, ConflictResolveResult resolutionResult)
    {
        if (resolutionResult == ConflictResolveResult.Resolved)
        {
            TryAddTagsFromPreset(resolvedPreset);
            vim.Marker.api.Presets.Add(new List<vim.MarkerPreset>() { resolvedPreset });
        }
    }

    /// <summary>
    /// A skipped category is only recorded here, and its stamps are filtered out later in
    /// CategoriesResolvedHandler; any other result besides Resolved adds nothing.
    /// </summary>
    private void CategoryConflictResolvedHandler(vim.MarkerPreset resolvedPreset, ConflictResolveResult resolutionResult)
    {
        switch (resolutionResult)
        {
            case ConflictResolveResult.Skipped:
                _skipedCategoriesIds.Add(resolvedPreset.GUID);
                break;
            case ConflictResolveResult.Resolved:
                TryAddTagsFromPreset(resolvedPreset);
                vim.Marker.api.Presets.Add(new List<vim.MarkerPreset>() { resolvedPreset });
                break;
        }
    }

    private void CategoriesResolvedHandler(bool success)
    {
        // A failed category phase ends the import without touching any stamps.
        if (!success)
        {
            StopImportProcess();
            return;
        }

        // Example: with category A skipped and category B added, a stamp whose ParentGUID is A is
        // dropped, and one whose ParentGUID is B goes on to conflict checking.
        var unskpedCateories = _stampsPresetsList.Where(x => !_skipedCategoriesIds.Contains(x.ParentGUID)).ToList();
        var confilicts = _satampConflictFinder.GetConflicts(unskpedCateories, out var notConflited);
        foreach (var stampAdded in notConflited)
        {
            TryAddTagsFromPreset(stampAdded);
        }
        vim.Marker.api.Presets.Add(notConflited);
        _stampResolver.ResolveConflicts(confilicts);
    }
    #endregion RESOLVER_CALLBACKS

    private void StopImportProcess()
    {
        _importingPresetsList = null;
    }
}
