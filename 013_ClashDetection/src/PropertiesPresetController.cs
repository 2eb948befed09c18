/*
 * Keeps a list of named property sets in step with a remote store reached through
 * `vim.Marker.api.FavoriteAttribs`, and tracks which set is current. Writes go out through that
 * API's Add, Change and Delete calls, and `PresetList` changes only when the API's added, changed,
 * deleted, reordered and synced callbacks run, so callers must not assume the list has changed as
 * soon as a write returns. The per-project preference store remembers the last set chosen by the
 * user, and reloads restore it. `PropertiesPresetData` converts between a local set and the
 * store's `FavoriteAttrib`, and owns a shared, read-only default set.
 * `PropertiesAdapterIntervalsHighlight` turns search hits into vertical intervals for a highlight
 * strip.
 */
using amazon.lib;
using aux;
using iGUI;
using Newtonsoft.Json;
using settings;
using SSet;
using System;
using System.Collections.Generic;
using ralveto;
using ralveto.db;
using vim;
using static ralveto.Project.Props5.Search.PropertyCondition;
using static vim.Marker;

/// <summary>
/// Singleton controller for property sets. Its constructor hooks the API, project change, scene
/// load, custom property removal and language change events. These handlers are the only code that
/// fills `PresetList` from the store.
/// </summary>
public class PropertiesPresetController
{
    /// <summary>
    /// Singleton property
    /// </summary>
    public static PropertiesPresetController Instance
    {
        get
        {
            // Instances are obtained through `LSingleton`, so every caller of `Instance` shares
            // one list and one current set.
            return LSingleton<PropertiesPresetController>.Instance;
        }
    }
    public PropertiesPresetData LastPreset
    {
        get
        {
            // Once a reload has run, the list is sorted with the default set first and the rest by
            // name, so this returns the set whose name sorts last. It returns the default set if
            // that is the only entry, and null before the first reload.
            if (PresetList.Count != 0)
                return PresetList[PresetList.Count - 1];
            return null;
        }
    }

    public PropertiesPresetData CurrentPreset
    {
        get
        {
            // A null selection falls back to the shared default set, so this getter never returns
            // null once `DefaultPreset` exists. Assigning null resets the selection to the default
            // on the next read.
            if (currentPreset == null)
                currentPreset = DefaultPreset;
            return currentPreset;
        }
        set
        {
            currentPreset = value;
        }
    }

    public PropertiesPresetData DefaultPreset
    {
        get
        {
            return PropertiesPresetData.DefaultPreset;
        }
    }

    public bool HasRightsToChangeOrShareSharedPresets
    {
        get
        {
            // Needs a loaded project, the `ManageFavoriteAttribs` operation enabled, and a
            // non-local project. All three must hold.
            return LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.ManageFavoriteAttribs) && !LoadedProject.Instance.IsLocal;
        }
    }

    public bool CanManageCurrentPreset
    {
        get
        {
            // The default set has `CanBeEdited` false, so it is never manageable. A personal set
            // needs only to be editable, while a shared one also needs sharing rights.
            return CurrentPreset.CanBeEdited && (!CurrentPreset.IsShared || HasRightsToChangeOrShareSharedPresets);
        }
    }
    public bool CanShareCurrentPreset
    {
        get
        {
            return CurrentPreset.CanBeEdited && HasRightsToChangeOrShareSharedPresets;
        }
    }

    /// <summary>
    /// List of all Presets
    /// </summary>
    public List<PropertiesPresetData> PresetList = new List<PropertiesPresetData>();
    /// <summary>
    /// On list presets was updated.
    /// </summary>
    public event Action OnPresetsReloaded;
    /// <summary>
    /// On added new Preset.
    /// </summary>
    public event Action<List<PropertiesPresetData>> OnAdd;
    /// <summary>
    /// On removed Preset.
    /// </summary>
    public event Action<List<PropertiesPresetData>> OnRemove;
    /// <summary>
    /// On changed Preset.
    /// </summary>
    public event Action<List<PropertiesPresetData>> OnChanged;
    /// <summary>
    /// On preset selected, now it one is current.
    /// </summary>
    public event Action OnCurrentPresetChanged;
    /// <summary>
    /// On preset was selected by someone.
    /// </summary>
    public event Action OnPresetSelected;

    /// <summary>
    /// Per-project preference key. It stores the GUID, as bytes, of the set the user last picked.
    /// </summary>
    private string SaveKeySavedPreset = "PropertiesPreset_saved_preset";

    /// <summary>
    /// Constructor
    /// </summary>
    public PropertiesPresetController()
    {
        favAttribsBuffer = new List<FavoriteAttrib>();
        presetsBuffer = new List<PropertiesPresetData>();
        // Handlers are attached to the store API before anything is loaded. `PresetList` stays
        // empty until one of the sync, reorder or project change paths calls `ReloadPresetsList`.
        api = vim.Marker.api.FavoriteAttribs;
        api.OnAdded += API_OnPresetsAdded;
        api.OnChanged += API_OnPresetsChanged;
        api.OnDeleted += API_OnPresetsDeleted;
        api.OnReordered += API_OnPresetsReordered;
        api.OnSynced += API_OnPresetsSynced;

        LoadedProject.OnProjectWasChanged += LoadedProject_OnChanged;
        SceneLoader.Instance.SceneLoaded += SceneLoaded_OnSceneLoaded;
        LSingleton<ManageCustomProperties>.Instance.OnRemoveAttrib += ManageCustomProperties_OnAttribRemoved;
        // The lambda discards the language argument. The handler reads the new text from
        // `UserText` itself.
        Singleton<SettingsService>.Instance.CurrentSettings.OnCurrentLanguageWasChanged += (lang) => OnChangeLanguageHandler();
    }

    private void OnChangeLanguageHandler()
    {
        // The default set's name is local text, not stored data, so a language change renames it
        // in place. Listeners are told through `OnChanged`, and through `OnCurrentPresetChanged`
        // as well if the default set is selected.
        DefaultPreset.Name = aux.UserText.Default;
        if (currentPreset == DefaultPreset)
            OnCurrentPresetChanged?.Invoke();
        OnChanged?.Invoke(new List<PropertiesPresetData>() { DefaultPreset });
    }

    /// <summary>
    /// Chooses the prompt shown in the name popup of `CreateNewPreset`. It does not change how the
    /// new set is built.
    /// </summary>
    public enum eNewSetBasedOnCaption
    {
        NONE,
        SHARED,
        DEFAULT,
    }

    /// <summary>
    /// Opens a naming popup. The set is built and saved only in the OK callback. Its attributes are
    /// those of `basePreset`, if given, followed by `addAttribs`. It is then saved and selected as
    /// a user choice, and after that `onCreateCallback` receives it. Cancel does nothing.
    /// </summary>
    public void CreateNewPreset(eNewSetBasedOnCaption basedOn, PropertiesPresetData basePreset = null, Action<PropertiesPresetData> onCreateCallback = null, List<Project.Props5.AttribValue> addAttribs = null)
    {
        string checkboxCaption = string.Empty;
        switch (basedOn)
        {
            case eNewSetBasedOnCaption.NONE:
                checkboxCaption = UserText.PresetEditor_EnterNewSetName;
                break;
            case eNewSetBasedOnCaption.DEFAULT:
                checkboxCaption = UserText.PresetEditor_EnterNewSetNameBasedOnDefault;
                break;
            case eNewSetBasedOnCaption.SHARED:
                checkboxCaption = UserText.Properties_UserAddToSharedPresetWithoutAccess;
                break;
        }
        // Users with sharing rights get a checkbox to mark the new set as shared. Others get an
        // info line instead, and the same OK handler receives the shared flag from the popup.
        bool showCheckbox = HasRightsToChangeOrShareSharedPresets;

        Action<string, bool> onOk = (presetName, isShared) =>
        {
            List<FavoriteAttrib.Attrib> attribs = new List<FavoriteAttrib.Attrib>();
            if (basePreset != null && basePreset.attribs != null)
                attribs.AddRange(basePreset.attribs);

            if (addAttribs != null)
            {
                addAttribs.ForEach(a => attribs.Add(new FavoriteAttrib.Attrib(a.Attrib)));
            }
            // This constructor gets a fresh GUID, so the new set never collides with the base set
            // it copies.
            PropertiesPresetData newPreset = new PropertiesPresetData(presetName, attribs);
            newPreset.IsShared = isShared;
            SaveNewPreset(newPreset, true);
            onCreateCallback?.Invoke(newPreset);
        };

        Action onCancel = () => { };
        
        if (showCheckbox)
        {
            Singleton<InputPopupWithCheckbox>.Instance.OpenWithCheckbox(UserText.Properites_NewPreset, checkboxCaption, UserText.PresetEditor_CreateNewPreset_CheckboxCapiton, false, onOk, onCancel);
        }
        else
        {
            Singleton<InputPopupWithCheckbox>.Instance.OpenWithInfo(UserText.Properites_NewPreset, checkboxCaption, UserText.PresetEditor_CreateNewPreset_NoRightsToCreateSharedPresetCaption, onOk, onCancel);
        }
    }

    /// <summary>
    /// Drops removed custom properties from every editable set, matching on internal category name
    /// and name. Each affected set is collected once in the hash set and pushed to the store in a
    /// single `TryUpdatePresets` call.
    /// </summary>
    private void ManageCustomProperties_OnAttribRemoved(List<UserAttrib> attList)
    {
        HashSet<PropertiesPresetData> updatedPreset = new HashSet<PropertiesPresetData>();
        foreach (var att in attList)
        {
            foreach (var preset in PresetList)
            {
                if (preset.CanBeEdited)
                {
                    foreach (var favAtt in preset.attribs)
                    {
                        if (favAtt.category_name == att.category_name && favAtt.name == att.name)
                        {
                            // Only the first match is removed per set and property. The `break`
                            // right after it also keeps the `foreach` from going on over a list it
                            // has just changed.
                            preset.attribs.Remove(favAtt);
                            updatedPreset.Add(preset);
                            break;
                        }
                    }
                }
            }
        }
        TryUpdatePresets(new List<PropertiesPresetData>(updatedPreset));
    }

    /// <summary>
    /// On user update own properties list
    /// </summary>
    /// <param name="userCategories"></param>
    public void OnUserPropsRefreshed(List<NameType> userCategories)
    {
        // `presetsBuffer` is a scratch list shared by several handlers. It is cleared before and
        // after use so entries from another handler never leak in.
        presetsBuffer.Clear();
        foreach (var preset in PresetList)
        {
            // Refreshes display names from the new user categories. Only sets whose names actually
            // changed are marked dirty, collected, and sent to the store.
            preset.RefreshPropertiesNameAndCategories(userCategories);
            if (preset.IsDirty)
            {
                // The dirty flag is reset here, so a set is pushed at most once per refresh.
                preset.IsDirty = false;
                presetsBuffer.Add(preset);
                if (preset.GUID == CurrentPreset.GUID)
                    OnCurrentPresetChanged?.Invoke();
            }
        }

        if (presetsBuffer.Count > 0)
        {
            TryUpdatePresets(presetsBuffer);
            presetsBuffer.Clear();
        }
    }

    /// <summary>
    /// Returns make copy of <see cref="PropertiesPresetData"/>.
    /// </summary>
    /// <param name="target"></param>
    /// <returns></returns>
    public PropertiesPresetData GetCopyOfPreset(PropertiesPresetData target)
    {
        // Builds a set that is not in the list, with a new GUID and a new list holding the same
        // attribute entries. For example, "Walls" becomes "Walls(Copy)". Nothing is saved until
        // the caller passes the result to a save method.
        return new PropertiesPresetData(target.Name + "(Copy)", new List<FavoriteAttrib.Attrib>(target.attribs));
    }
    /// <summary>
    /// Rebuilds `PresetList` from everything the API has loaded. The default set is put first, each
    /// stored set is wrapped in a new `PropertiesPresetData`, and the list is sorted. Because the
    /// wrappers are new objects, the current selection must be resolved again by GUID afterwards,
    /// which is why callers follow this with `LoadLastUsedPreset`.
    /// </summary>
    private void ReloadPresetsList()
    {
        List<FavoriteAttrib> presets = new List<FavoriteAttrib>();
        api.GetAllLoaded(out presets);
        PresetList.Clear();
        PresetList.Add(DefaultPreset);
        foreach (var preset in presets)
        {
            PropertiesPresetData newPreset = new PropertiesPresetData(preset);
            PresetList.Add(newPreset);
        }
        SortPresetList();
        OnPresetsReloaded?.Invoke();
    }
    /// <summary>
    /// List of presets was received
    /// </summary>
    private void API_OnPresetsSynced()
    {
        ReloadPresetsList();
        LoadLastUsedPreset();
    }
    /// <summary>
    /// When order was changed
    /// </summary>
    private void API_OnPresetsReordered()
    {
        ReloadPresetsList();
        LoadLastUsedPreset();
    }
    private void SortPresetList()
    {
        // The default set always sorts first, and the others follow by `string.CompareTo` on their
        // names. For example, default, "Beams", "Doors", "Walls".
        PresetList.Sort((a, b) => ((a == DefaultPreset) ? -1 : ((b == DefaultPreset) ? 1 : a.Name.CompareTo(b.Name))));
    }
    /// <summary>
    /// List of presets was deleted (called by api, when one or more presets was deleted)
    /// </summary>
    /// <param name="obj"></param>
    private void API_OnPresetsDeleted(List<FavoriteAttrib> list)
    {
        // Removes each listed set whose GUID is in `PresetList`, then raises `OnRemove` with the
        // removed entries.
        presetsBuffer.Clear();
        for (int i = 0; i < PresetList.Count; i++)
        {
            if (list.Find(f => f.GUID == PresetList[i].GUID) != null)
            {
                // If the current set is deleted, the default set is selected as a user choice.
                // This also clears the saved last-used key.
                if (PresetList[i].GUID == CurrentPreset.GUID)
                    SelectPreset(DefaultPreset, true);
                presetsBuffer.Add(PresetList[i]);
                // The post-decrement undoes the loop's increment, so the entry that slides into
                // index i is still checked.
                PresetList.RemoveAt(i--);
            }
        }
        OnRemove?.Invoke(presetsBuffer);
        presetsBuffer.Clear();
    }
    /// <summary>
    /// List of presets received when one or more of them were changed
    /// </summary>
    /// <param name="obj"></param>
    private void API_OnPresetsChanged(List<FavoriteAttrib> list)
    {
        // Copies the store's data onto the matching local objects in place, so existing references
        // stay valid. Entries whose GUID is not in the list are skipped.
        presetsBuffer.Clear();
        foreach (var preset in list)
        {
            PropertiesPresetData p = PresetList.Find(f => f.GUID == preset.GUID);
            if (p != null)
            {
                presetsBuffer.Add(p);
                p.ApplyData(preset);
                // `OnCurrentPresetChanged` fires only when the current set's content changed,
                // unlike `OnPresetSelected`, which fires on every selection.
                if (p.GUID == CurrentPreset.GUID)
                    CurrentPreset_Updated();
            }
        }
        OnChanged?.Invoke(presetsBuffer);
    }

    /// <summary>
    /// One or more presets received to add to list
    /// </summary>
    /// <param name="obj"></param>
    private void API_OnPresetsAdded(List<FavoriteAttrib> obj)
    {
        // Wraps each new store entry and appends it. `OnAdd` is raised before sorting, so handlers
        // see the new entries at the end of `PresetList`.
        presetsBuffer.Clear();
        foreach (var preset in obj)
        {
            PropertiesPresetData newPreset = new PropertiesPresetData(preset);
            PresetList.Add(newPreset);
            presetsBuffer.Add(newPreset);
        }
        OnAdd?.Invoke(presetsBuffer);
        presetsBuffer.Clear();
        SortPresetList();
    }

    private void SceneLoaded_OnSceneLoaded()
    {
        // The default set's attributes come from the scene, so they are rebuilt on each scene
        // load. Listeners are notified only when the build succeeded and the default set is the
        // one in use.
        PropertiesPresetData.TryBuildDefaultPreset((done) =>
        {
            if (done)
            {
                if (CurrentPreset == DefaultPreset)
                    OnCurrentPresetChanged?.Invoke();
            }
            else
            {
                UnityEngine.Debug.LogError("Can't build default preset");
            }
        });
    }

    private void LoadedProject_OnChanged(Project from, Project to)
    {
        // A null target project means nothing is loaded, so the list is left as it was.
        if (to != null)
        {
            ReloadPresetsList();
            LoadLastUsedPreset();
        }
    }

    /// <summary>
    /// Restores the last set the user picked in this project, or the default set if none was saved
    /// or the saved GUID is not in the list. It selects with `byUser` false, so the restore does
    /// not write the preference back.
    /// </summary>
    private void LoadLastUsedPreset()
    {
        var mproj = LoadedProject.Instance;
        byte[] nullValue = Guid.Empty.ToByteArray(), savedGUIDasBytes;
        savedGUIDasBytes = mproj.GetPrefsBytes(SaveKeySavedPreset, nullValue);
        // This compares array references, so it matches only when the passed default array itself
        // comes back. Any other array goes on to the GUID lookup, which falls back to the default
        // set when nothing matches.
        if (savedGUIDasBytes == nullValue)
        {
            SelectPreset(DefaultPreset, false);
            return;
        }

        Guid savedPresetGUID = new Guid(savedGUIDasBytes);
        var resultPreset = PresetList.Find(p => p.GUID.Equals(savedPresetGUID));
        if (resultPreset != null)
        {
            SelectPreset(resultPreset, false);
            return;
        }
        SelectPreset(DefaultPreset, false);
    }
    private void SaveCurrentPresetAsLastUsed()
    {
        // When change operations are disabled, the stored choice is left alone.
        if (LoadedProject.AllChangeOperationsDisabled())
            return;

        var preset = CurrentPreset;
        var mproj = LoadedProject.Instance;
        // The default set is recorded by deleting the key rather than storing its GUID, so the
        // next load takes the no-key branch.
        if (preset == null || preset == DefaultPreset)
        {
            mproj.DeletePrefsKey(SaveKeySavedPreset);
            return;
        }

        Guid savedPresetGUID = preset.GUID;
        var GUIDasBytes = savedPresetGUID.ToByteArray();
        mproj.SetPrefsBytes(SaveKeySavedPreset, GUIDasBytes);
    }

    /// <summary>
    /// Add new presets to list
    /// </summary>
    /// <param name="preset"></param>
    /// <param name="selectNewPreset"></param>
    public void AddPresets(List<PropertiesPresetData> presets, bool selectNewPreset = false)
    {
        // `ToVimFavAttrib` gives an unsaved set the GUID of its new store entry. That GUID is
        // already set when the first set is looked up below.
        List<FavoriteAttrib> favAttribList = new List<FavoriteAttrib>();
        foreach (var preset in presets)
        {
            favAttribList.Add(preset.ToVimFavAttrib());
        }
        var result = api.Add(favAttribList);
        if (!result.IsOk)
        {
            UnityEngine.Debug.LogError("Error with adding new preset. " + result.ToString());
            return;
        }
        if (selectNewPreset)
        {
            // Only the first input set is selected. `Find` returns null if `API_OnPresetsAdded`
            // has not yet put that set into `PresetList`, and the selection then falls back to the
            // default set.
            var resultPreset = PresetList.Find(p => p.GUID.Equals(presets[0].GUID));
            SelectPreset(resultPreset, true);
        }
    }

    /// <summary>
    /// Add one or more attribs to current preset
    /// </summary>
    /// <param name="attribs"></param>
    public void AddPropertyToCurrentPreset(List<Project.Props5.AttribValue> attribs)
    {
        AddPropertyToPreset(attribs, CurrentPreset);
    }

    /// <summary>
    /// Add one or more attribs to preset (without checking permissions)
    /// </summary>
    /// <param name="attribs"></param>
    public void AddPropertyToPreset(List<Project.Props5.AttribValue> attribs, PropertiesPresetData preset)
    {
        if (preset.attribs == null)
            preset.attribs = new List<FavoriteAttrib.Attrib>();

        foreach (var valueAtt in attribs)
        {
            AttribBase att = valueAtt.Attrib;
            // `HasProp` also sees entries added earlier in this loop, so duplicates inside
            // `attribs` are added only once.
            if (!preset.HasProp(att))
                preset.attribs.Add(new FavoriteAttrib.Attrib(att));
        }
    }

    /// <summary>
    /// Update one or more presets
    /// </summary>
    /// <param name="preset"></param>
    public void TryUpdatePresets(List<PropertiesPresetData> presets)
    {
        // Builds store entries that carry the local name, attributes and share state. An empty
        // input makes no API call. A failed result is only logged, and local objects keep whatever
        // changes the caller made.
        List<FavoriteAttrib> favAttribList = new List<FavoriteAttrib>();
        foreach (var preset in presets)
        {
            favAttribList.Add(preset.ToVimFavAttrib());
        }
        if (favAttribList.Count > 0)
        {
            var result = api.Change(favAttribList);
            if (!result.IsOk)
            {
                UnityEngine.Debug.LogError("Error with updating preset. " + result.ToString());
            }
        }
    }
    /// <summary>
    /// Remove preset
    /// </summary>
    /// <param name="preset"></param>
    public void RemovePresets(List<PropertiesPresetData> presets)
    {
        // Deletion goes through the API only. Entries leave `PresetList` when
        // `API_OnPresetsDeleted` runs.
        List<FavoriteAttrib> favAttribList = new List<FavoriteAttrib>();
        foreach (var preset in presets)
        {
            favAttribList.Add(preset.ToVimFavAttrib());
        }
        if (favAttribList.Count > 0)
        {
            var result = api.Delete(favAttribList);
            if (!result.IsOk)
            {
                UnityEngine.Debug.LogError("Error with removing preset. " + result.ToString());
            }
        }
    }
    /// <summary>
    /// Select preset <paramref name="preset"/>.
    /// </summary>
    /// <param name="preset"></param>
    public void SelectPreset(PropertiesPresetData preset, bool byUser)
    {
        // Assigning sets the backing field, so a null argument leaves the default set as current.
        CurrentPreset = preset;
        if (byUser)
        {
            // Only user choices are saved. Reload paths pass false so that restoring a set does
            // not write the preference again.
            SaveCurrentPresetAsLastUsed();
        }
        // Raised on every call, even when the same set is selected again.
        OnPresetSelected?.Invoke();
    }

    /// <summary>
    /// Backing field for `CurrentPreset`. It stays null until the getter fills it with the default
    /// set or a set is assigned.
    /// </summary>
    private PropertiesPresetData currentPreset = null;

    private void CurrentPreset_Updated()
    {
        OnCurrentPresetChanged?.Invoke();
    }
    /// <summary>
    /// Scratch list for `SaveNewPreset`, reused to avoid a new list per save.
    /// </summary>
    private List<FavoriteAttrib> favAttribsBuffer;
    private List<PropertiesPresetData> presetsBuffer;
    private vim.MarkerAPI.FavoriteAttribsAPI api;

    /// <summary>
    /// Removes duplicate attributes first, so the stored copy has none. The set is then added
    /// through the API and, if asked, selected as a user choice by its GUID. As in `AddPresets`,
    /// the lookup finds the set only once it is in `PresetList`.
    /// </summary>
    public void SaveNewPreset(PropertiesPresetData preset, bool selectIt = false)
    {
        favAttribsBuffer.Clear();
        RemoveAllDuplicatesFromPreset(preset);
        favAttribsBuffer.Add(preset.ToVimFavAttrib());
        AddFavAttribs(favAttribsBuffer);
        if (selectIt)
        {
            PropertiesPresetData selectPreset = PresetList.Find((p) => { return p.GUID == preset.GUID; });
            SelectPreset(selectPreset, true);
        }
        favAttribsBuffer.Clear();
    }

    /// <summary>
    /// Walks from the end and keeps the last occurrence of each duplicate. Entries count as
    /// duplicates when all four name fields match. For example, [A, B, A] becomes [B, A]. Value
    /// type is not compared here.
    /// </summary>
    public void RemoveAllDuplicatesFromPreset(PropertiesPresetData preset)
    {
        List<FavoriteAttrib.Attrib> validAttribs = new List<FavoriteAttrib.Attrib>();
        for (int i = preset.attribs.Count - 1; i >= 0; i--)
        {
            var current = preset.attribs[i];
            if (validAttribs.FindIndex(a => a.category_display_name == current.category_display_name && a.category_name == current.category_name && a.display_name == current.display_name && a.name == current.name) != -1)
            {
                preset.attribs.RemoveAt(i);
            }
            else
            {
                validAttribs.Add(current);
            }
        }
    }
    public void AddFavAttribs(List<FavoriteAttrib> list)
    {
        // Unlike the other write methods, this passes the list to the API even when it is empty.
        var result = api.Add(list);
        if (result.IsOk == false)
        {
            UnityEngine.Debug.LogError("Can't add that favAttribs");
        }
    }

    public void RemoveAttribFromCurrentPreset(AttribBase attr, bool callUpdatePreset)
    {
        // Non-editable sets, such as the default set, are left unchanged. Every entry equal to
        // `attr` is removed, not only the first.
        if (CurrentPreset.CanBeEdited)
        {
            CurrentPreset.attribs.RemoveAll(a => IsFavAttribEqualsToAttribBase(a, attr));
            if (callUpdatePreset)
                TryUpdatePresets(new List<PropertiesPresetData> { CurrentPreset });
        }
    }

    /// <summary>
    /// User attributes match on name, category name and value type only, so they still match when
    /// their display names have been rewritten by `RefreshPropertiesNameAndCategories`. Other
    /// attributes must also match both display names.
    /// </summary>
    public static bool IsFavAttribEqualsToAttribBase(FavoriteAttrib.Attrib favAtt, AttribBase att)
    {
        return (att is UserAttrib) ?
            favAtt.name == att.name && favAtt.category_name == att.category_name && favAtt.value_type == att.value_type
            : favAtt.name == att.name && favAtt.display_name == att.display_name && favAtt.category_name == att.category_name && favAtt.category_display_name == att.category_display_name && favAtt.value_type == att.value_type;
    }
}

/// <summary>
/// Local form of one property set. It holds a GUID, a name, a shared flag and a list of attribute
/// entries, and converts to and from the store's `FavoriteAttrib`.
/// </summary>
public class PropertiesPresetData
{
    public Guid GUID;
    public bool IsShared;

    /// <summary>
    /// The setter is private. Only the default set is made read-only, when `DefaultPreset` creates
    /// it.
    /// </summary>
    public bool CanBeEdited { get; private set; } = true;

    public string Name;

    public List<FavoriteAttrib.Attrib> attribs = new List<FavoriteAttrib.Attrib>();

    /// <summary>
    /// Set to true, if one of attrib was changed. Set to false to reset property.
    /// </summary>
    public bool IsDirty;

    /// <summary>
    /// Per-category cache of user attributes, used only during one
    /// `RefreshPropertiesNameAndCategories` call and cleared when that call ends.
    /// </summary>
    private Dictionary<String, List<UserAttrib>> userAttribsBuffer;

    /// <summary>
    /// Make new preset from FavoriteAttrib data. GUID and Attribs will be copy from <paramref name="att"/>.
    /// </summary>
    /// <param name="att"></param>
    public PropertiesPresetData(FavoriteAttrib att)
    {
        // Everything, including the shared flag, comes from `att`. `CanBeEdited` stays true.
        ApplyData(att);
    }
    /// <summary>
    /// Make new preset with GUID.Empty and no info about resource and properties.
    /// </summary>
    /// <param name="name"></param>
    public PropertiesPresetData(string name)
    {
        // `Guid.Empty` marks a set with no store entry of its own. The default set is built
        // through this constructor.
        GUID = System.Guid.Empty;
        Name = name;
        attribs = new List<FavoriteAttrib.Attrib>();
        IsShared = false;
    }

    /// <summary>
    /// Make new preset with new GUID, <paramref name="name"/> from string and <paramref name="properties"/> from list.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="properties"></param>
    public PropertiesPresetData(string name, List<FavoriteAttrib.Attrib> properties)
    {
        // A throwaway `FavoriteAttrib` supplies a new GUID. The given list is kept by reference,
        // not copied, so later changes by the caller show up in this set.
        GUID = new FavoriteAttrib(name).GUID;
        Name = name;
        attribs = properties;
        IsShared = false;
    }

    /// <summary>
    /// Applying data from <see cref="FavoriteAttrib"/>.
    /// </summary>
    /// <param name="att"></param>
    public void ApplyData(FavoriteAttrib att)
    {
        GUID = att.GUID;
        Name = att.Name;
        // Refills the existing list instead of replacing it, so references to `attribs` held
        // elsewhere see the new contents.
        attribs.Clear();
        if (att.Attribs != null)
            attribs.AddRange(att.Attribs);
        // Any share mode other than `Everyone` counts as not shared.
        IsShared = (att.share == FavoriteAttrib.ShareEnum.Everyone);
    }

    /// <summary>
    /// Make <see cref="FavoriteAttrib"/> copy.
    /// </summary>
    /// <returns></returns>
    public FavoriteAttrib ToVimFavAttrib()
    {
        // Reuses the store's loaded entry for this GUID if there is one. Otherwise it creates a
        // new entry and adopts that entry's GUID, so later lookups by this set's GUID find it.
        FavoriteAttrib favAtt = vim.Marker.api.FavoriteAttribs.GetLoaded(GUID);
        if (favAtt == null)
        {
            favAtt = new FavoriteAttrib(Name);
            GUID = favAtt.GUID;
        }
        else
        {
            favAtt.Name = Name;
        }
        // A new list is made here, so later edits to `attribs` do not change the returned entry.
        favAtt.Attribs = new List<FavoriteAttrib.Attrib>(attribs);
        // The boolean flag maps onto two share modes, `Everyone` or `Personal`.
        favAtt.share = (IsShared ? FavoriteAttrib.ShareEnum.Everyone : FavoriteAttrib.ShareEnum.Personal);
        return favAtt;
    }

    /// <summary>
    /// Refresh name sand categories names.
    /// </summary>
    /// <param name="userCategories"></param>
    public void RefreshPropertiesNameAndCategories(List<NameType> userCategories)
    {
        bool wasChanged = false;
        if (userAttribsBuffer == null)
            userAttribsBuffer = new Dictionary<String, List<UserAttrib>>();
        // The `using` block clears the cache on exit, so attribute lists are loaded at most once
        // per category per call and are not kept between calls.
        using (var helper = new RefreshNamesHelper(userAttribsBuffer, userCategories)) {         
            foreach (var attrib in attribs)
            {
                // Only attributes whose internal category name appears in `userCategories` are
                // touched. Others keep their display names.
                var newCat = userCategories.Find(c => c.Internal.Equals(attrib.category_name));
                if (newCat != null)
                {
                    String newDisplayCategoryName = newCat.Value;
                    String newDisplayPropName = helper.GetNameOfUserAttrib(newCat, attrib.name);

                    // The dirty flag is set only on a real change. A property no longer found gets
                    // an empty display name, and that counts as a change if the old name was not
                    // empty.
                    if (attrib.category_display_name != newDisplayCategoryName || attrib.display_name != newDisplayPropName)
                        wasChanged = true;

                    attrib.category_display_name = newDisplayCategoryName;
                    attrib.display_name = newDisplayPropName;
                }
            }
        }
        // The flag is only set here, never cleared. `OnUserPropsRefreshed` resets it after pushing
        // the set.
        if (wasChanged)
            IsDirty = true;
    }

    public bool HasProp(AttribBase att)
    {
        return attribs.Exists(a => PropertiesPresetController.IsFavAttribEqualsToAttribBase(a, att));
    }

    /// <summary>
    /// Loads user attributes per category through the loaded project and stores them in the given
    /// dictionary. `Dispose` empties that dictionary.
    /// </summary>
    private class RefreshNamesHelper : IDisposable
    {
        private Dictionary<String, List<UserAttrib>> dict;
        private List<NameType> userCats;
        public RefreshNamesHelper(Dictionary<String, List<UserAttrib>> dict, List<NameType> categories)
        {
            this.dict = dict;
            userCats = categories;
        }

        public String GetNameOfUserAttrib(NameType nameType, String propName)
        {
            List<UserAttrib> atts = null;
            if (dict.ContainsKey(nameType.Internal))
            {
                atts = dict[nameType.Internal];
            }
            else
            {
                atts = new List<UserAttrib>();
                // If no project or user properties are loaded, the empty list from the line above
                // stays cached for this category.
                LoadedProject.Instance?.UserProps?.GetAttribs(nameType, out atts);
                dict[nameType.Internal] = atts;
            }
            // Returns the display name of the first attribute whose name equals `propName`, or an
            // empty string if there is none.
            return atts.Find(att => att.name.Equals(propName))?.display_name ?? "";
        }

        public void Dispose()
        {
            dict.Clear();
        }
    }

    /// <summary>
    /// Default preset, not shared, GUID = Guid.Empty, CanBeEdited = false.
    /// </summary>
    public static PropertiesPresetData DefaultPreset
    {
        // Created lazily with the current `UserText.Default` name and made read-only. The same
        // object is used by every controller and every list rebuild, so reference comparisons with
        // it work.
        get
        {
            if (defaultPreset == null)
            {
                defaultPreset = new PropertiesPresetData(UserText.Default);
                defaultPreset.CanBeEdited = false;
            }
            return defaultPreset;
        }
    }
    private static PropertiesPresetData defaultPreset = null;

    /// <summary>
    /// Fills the default set with the name and type attributes found in the scene's category that
    /// holds `NwNameAttrib`. The results arrive through nested callbacks, and `callback` receives
    /// true only if the attribute request succeeded.
    /// </summary>
    public static void TryBuildDefaultPreset(Action<bool> callback)
    {
        if (SceneProps.Instance != null)
        {
            SceneProps.Instance.RequestCategories((result) => {
                if (result.Result == SceneBuilder.TreeModelResult.OK) {
                    string nameInternal = ralveto.db.EntityAttributes.NwNameAttrib.category_name;
                    foreach (var category in result.Categories)
                    {
                        if (category.Internal == nameInternal)
                        {
                            SceneProps.Instance.RequestAttribs(category, (attribResult) =>
                            {
                                // Old entries are cleared before refilling, so repeated scene
                                // loads do not stack duplicates.
                                DefaultPreset.attribs.Clear();
                                foreach (var att in attribResult.Attribs)
                                {
                                    if (att.name == ralveto.db.EntityAttributes.NwNameAttrib.name || att.name == ralveto.db.EntityAttributes.NwTypeAttrib.name)
                                    {
                                        defaultPreset.attribs.Add(new FavoriteAttrib.Attrib(att));
                                    }
                                }
                                callback?.Invoke(attribResult.Result == SceneBuilder.TreeModelResult.OK);
                            });
                            // This returns from the categories callback, so the failure call after
                            // the loop is skipped once the matching category is found. The
                            // attribute callback then reports the result.
                            return;
                        }
                    }
                }
                // Reached when the category request failed or no category matched.
                callback?.Invoke(false);
            });
        }
        else
        {
            callback?.Invoke(false);
        }
    }
}

/// <summary>
/// Maps found properties in a scrolling list of collapsible categories to vertical intervals in an
/// `IntervalsHighlight` strip, scaled against the content height.
/// </summary>
public class PropertiesAdapterIntervalsHighlight
{
    UnityEngine.RectTransform contentRT;
    IntervalsHighlight intervals;
    List<PropertiesCategoryPresenter> categories;
    /// <summary>
    /// Make a new instance of <see cref="PropertiesAdapterIntervalsHighlight"/>
    /// </summary>
    /// <param name="categories"> List of categories, with properties, from adapter.</param>
    /// <param name="highlight"> Highlight UI.</param>
    /// <param name="contentRT"> RectTransform of scrollView content.</param>
    public PropertiesAdapterIntervalsHighlight(List<PropertiesCategoryPresenter> categories, IntervalsHighlight highlight, UnityEngine.RectTransform contentRT)
    {
        this.categories = categories;
        this.intervals = highlight;
        this.contentRT = contentRT;
    }

    /// <summary>
    /// Lays out offsets from the top. Each category header adds its height, and only open
    /// categories place their properties. For example, with 30-high headers and 20-high properties,
    /// an open first category with two properties puts them at 30 and 50, and the next header
    /// starts at 70. Properties in closed categories keep their old `PosY`.
    /// </summary>
    private void UpdatePropsPosY()
    {
        float height = 0;
        foreach (var cat in categories)
        {
            height += cat.height;
            if (cat.IsOpen)
            {
                cat.ForEachProp(prop =>
                {
                    prop.PosY = height;
                    height += prop.height;
                });
            }
        }       
    } 

    /// <summary>
    /// Positions are recomputed before the intervals are built. The highlight is prepared with the
    /// content height, fed one interval per element, and then finished, in that order.
    /// </summary>
    public void RebuildIntervals(List<PropertiesFinder.FindedElement> findedElements)
    {
        //Clear intervals if noting was founded
        if (findedElements.Count == 0)
        {
            // With no hits, the highlight is cleared and no layout pass runs.
            intervals.Clear();
            return;
        }

        UpdatePropsPosY();

        intervals.Prepare(contentRT.rect.height);
       
        PropertiesFinder.FindedElement last = new PropertiesFinder.FindedElement();

        foreach (var finded in findedElements)
        {
            // Only hits next to each other on the same element are merged. The same element hit
            // again after a different one adds another interval.
            if (finded.Element != last.Element)
            {
                last = finded;
                intervals.AddElement(finded.Element.PosY, finded.Element.height);
            }
        }

        intervals.Finish();
    }
}
