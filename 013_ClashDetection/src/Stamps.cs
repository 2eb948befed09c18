/*
 * Keeps an in-memory registry of stamps and categories built from marker presets. Folder presets
 * become StampCategoryVim entries, and node presets with a non-empty abbreviation become StampType
 * entries. Stamps whose parent folder is not found go to a single StampNoCategory. The constructor
 * subscribes to preset add, change and delete events and to team and tag changes; each handler
 * updates the lists and then raises OnChanged. OnRecentChanged is raised only when the recent list
 * was affected. A stamp's membership is held both in its category field and in that category's
 * list, and SetStampCategory updates the two together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using aux;
using ralveto;
using services;

public class Stamps : IStampExistsChecker
{
	/// <summary>
	/// Resolved through LSingleton; every constructed instance subscribes to the external events,
	/// so each extra instance would also react to them.
	/// </summary>
	public static Stamps Instance => LSingleton<Stamps>.Instance;
	/// <summary>
	/// OnChanged follows edits to stamps, categories or broken status. OnRecentChanged follows
	/// changes to the recent list, though public Clear raises it unconditionally.
	/// </summary>
	public event Action OnChanged, OnRecentChanged;
	/// <summary>
	/// Key under which the recent stamps are stored in project prefs as a list of GUID strings.
	/// </summary>
	private const string recentStampTemplatesSaveKey = "RecentStampTemplatesSaveKey";


	/// <summary>
	/// Flat list of every stamp, re-sorted after each AddStamps; GUID and abbreviation lookups scan
	/// it linearly and return the first match.
	/// </summary>
	private List<StampType> stampsList = new List<StampType>();
	/// <summary>
	/// Always contains noCategory, which AddCategories moves to the end after sorting.
	/// </summary>
	private List<StampsCategory> categoriesList = new List<StampsCategory>();
    public RecentStamps recentStamps = new RecentStamps();

	/// <summary>
	/// Created once in the constructor and never removed; it receives stamps with no known parent
	/// and the stamps of deleted categories.
	/// </summary>
	private StampsCategory noCategory;


	/// <summary>
	/// noCategory is created before the event subscriptions, so any handler can already fall back
	/// to it.
	/// </summary>
	public Stamps()
	{
		CreateNoCategory();

		vim.Marker.api.Presets.OnAdded += Presets_OnAdded; 
		vim.Marker.api.Presets.OnChanged += Presets_OnChanged; 
		vim.Marker.api.Presets.OnDeleted += Presets_OnDeleted; 

		Singleton<AccountController>.Instance.TeamChanged += Accounts_OnTeamChanged;
		Singleton<Markers2>.Instance.OnTagsChanged += Markers_OnTagsChanged;
	}

	/// <summary>
	/// Unlike Reload, raises both events even when nothing was removed.
	/// </summary>
	public void Clear()
	{
	    bool recentChanged;
	    Clear(out recentChanged);

	    if (OnChanged != null)
		    OnChanged();

		if (OnRecentChanged != null)
		    OnRecentChanged();
	}

	/// <summary>
	/// Categories are added before stamps so that GetNotNullCategoryForStamp can resolve parent
	/// folders from the same batch.
	/// </summary>
	public void Reload(List<MarkerPreset> markerPresets)
	{
	    bool recentChanged;
	    Clear(out recentChanged);

		AddCategories(markerPresets);
		AddStamps(markerPresets);
		
		if (OnChanged != null)
		    OnChanged();
		if (recentChanged && OnRecentChanged != null)
		    OnRecentChanged();
	}

	public List<StampType> GetStamps()
	{
		return stampsList;
	}

	/// <summary>
	/// Follows categoriesList order, so stamps without a category come last.
	/// </summary>
	public IEnumerable<StampType> GetStampsSortedByCategory()
	{
		return categoriesList.SelectMany(cat => cat.GetStamps);
	}

	public List<StampsCategory> GetCategories()
	{
		return categoriesList;
	}

	/// <summary>
	/// Only rewrites the preset's ParentGUID and applies it; the local lists are not touched here
	/// and change only when Presets_OnChanged handles the preset.
	/// </summary>
	public void MoveStampToCategory(StampType stamp, StampsCategory category)
	{
		if (stamp == null || category == null)
		    return;


		Guid parentGuid;
		// noCategory reports no GUID, so moving a stamp there writes Guid.Empty as its parent.
		if (!category.TryGetGuid(out parentGuid))
		    parentGuid = Guid.Empty;

		var preset = stamp.vimStampData;
		// Skips applying when the parent is already the target, avoiding a redundant preset
		// change.
		if (preset.ParentGUID != parentGuid)
		{
		    preset.ParentGUID = parentGuid;
		    StampsHelper.ApplyPresetChages(preset);
        }
    }

    public void SaveRecent()
    {
        var proj = LoadedProject.Instance;
        if (proj == null)
        {
            Debug.LogError("could not SaveRecent, proj = null");
            return;
        }

        var guids = recentStamps.GetGuids();
        proj.SetPrefsListStrings(recentStampTemplatesSaveKey, guids);

    }

    /// <summary>
    /// GUIDs that no longer match a loaded stamp are skipped; a null prefs list leaves the recent
    /// list untouched.
    /// </summary>
    public void LoadRecent()
    {
        var proj = LoadedProject.Instance;
        if (proj == null)
        {
            Debug.LogError("could not LoadRecent, proj = null");
            return;
        }

        var guids = proj.GetPrefsListStrings(recentStampTemplatesSaveKey);
        if (guids == null)
            return;

        var recentList = new List<StampType>();
        // Walks the saved list from its end, so the first saved GUID is the last one added.
        for (int i = guids.Count - 1; i >= 0; i--)
        {
            var guid = guids[i];
            var stamp = GetStampByGuid(guid);
            if (stamp != null)
                recentList.Add(stamp);
        }

        AddToRecent(recentList);
    }

	public void AddToRecent(StampType stamp)
	{
        AddToRecent(new List<StampType>() { stamp });
	}

	/// <summary>
	/// Changes are OR-ed across all stamps, so OnRecentChanged fires at most once per call.
	/// </summary>
	public void AddToRecent(List<StampType> stamps)
	{
        bool changed = false;
        foreach (var stamp in stamps)
            changed |= recentStamps.AddStamp(stamp);

        if (changed)
        {
            if (OnRecentChanged != null)
                OnRecentChanged();
        }
    }

	/// <summary>
	/// noCategory alone does not count; any stamp or any real folder category makes this true.
	/// </summary>
	public bool HasStampOrCategoryCreatedByUser()
	{
	    if (stampsList.Count > 0)
	        return true;
		if (categoriesList.Exists(cat => !cat.IsNoCategory))
			return true;

		return false;
	}

	public StampType GetStampByGuid(Guid guid)
	{
		return stampsList.Find(st => st.GUID == guid);
	}
	/// <summary>
	/// Compares against Guid.ToString(), which gives the hyphenated lowercase form, so an uppercase
	/// or braced string finds nothing.
	/// </summary>
	public StampType GetStampByGuid(string guid)
	{
		return stampsList.Find(st => st.GUID.ToString() == guid);
	}

	public StampsCategory GetCategoryByGuid(Guid guid)
	{
		return categoriesList.Find(ct => ct.IsSameGuid(guid));
	}
	public StampType GetStampByABR(string abr)
	{
		return stampsList.Find(st => st.ABR == abr);
	}

	/// <summary>
	/// stampsList is copied because RemoveStamps removes from it while iterating; copied stamps are
	/// cleared as well.
	/// </summary>
	private void Clear(out bool recentChanged)
	{
		LSingleton<CopiedStamps>.Instance.Clear();

		RemoveStamps(new List<StampType>(stampsList), out recentChanged);
		RemoveAllCategoriesButNoCategory();
	}

	private void Presets_OnAdded(List<MarkerPreset> markerPresets)
	{
		AddCategories(markerPresets);
		AddStamps(markerPresets);
		
		if (OnChanged != null)
			OnChanged();
	}
	/// <summary>
	/// Only existing stamps and categories are updated; GUIDs not found are ignored, so new presets
	/// arriving here are not added. A stamp whose parent changed is reassigned before its data
	/// refresh.
	/// </summary>
	private void Presets_OnChanged(List<MarkerPreset> markerPresets)
	{
		for (int i = 0; i < markerPresets.Count; i++) 
		{
			MarkerPreset markerPreset = markerPresets[i];
			if (markerPreset.Role == MarkerPreset.NodeRole.Node)
			{
				var stamp = GetStampByGuid(markerPreset.GUID);
				if (stamp != null)
				{
					var category = GetNotNullCategoryForStamp(markerPreset);
					if (stamp.category != category)
				        SetStampCategory(stamp, category);

				    stamp.HandleStampDataChange();
				}
			}
			else if (markerPreset.Role == MarkerPreset.NodeRole.Folder)
			{
				var category = GetCategoryByGuid(markerPreset.GUID);
				if (category != null)
					category.HandleDataChange();
			}
		}

		if (OnChanged != null)
			OnChanged();
	}
	/// <summary>
	/// Items are collected first, then removed. Stamps go before categories, and stamps of a
	/// deleted category are moved to noCategory instead of being dropped.
	/// </summary>
	private void Presets_OnDeleted(List<MarkerPreset> markerPresets)
	{
		List<StampType> stampsToRemove = new List<StampType>();	
		List<StampsCategory> categoriesToRemove = new List<StampsCategory>();	

		for (int i = 0; i < markerPresets.Count; i++) 
		{
			MarkerPreset markerPreset = markerPresets[i];
			if (markerPreset.Role == MarkerPreset.NodeRole.Node)
			{				
				var stamp = GetStampByGuid(markerPreset.GUID);
				if (stamp != null)
					stampsToRemove.Add(stamp);
			}
			else if (markerPreset.Role == MarkerPreset.NodeRole.Folder)
			{				
				var category = GetCategoryByGuid(markerPreset.GUID);
				if (category != null)
					categoriesToRemove.Add(category);
			}
		}

		bool recentChanged;
		RemoveStamps(stampsToRemove, out recentChanged);		
		foreach (var category in categoriesToRemove) 
			RemoveCategory(category, noCategory);

		if (OnChanged != null)
		    OnChanged();

		if (recentChanged && OnRecentChanged != null)
		    OnRecentChanged();
    }


    private void Accounts_OnTeamChanged(List<Project.TeamUser> teamUsers)
    {
        if (CheckPresetsBrokenStatusChanged())
        {
            if (OnChanged != null)
                OnChanged();
        }
    }

    private void Markers_OnTagsChanged()
    {
        if (CheckPresetsBrokenStatusChanged())
        {
            if (OnChanged != null)
                OnChanged();
        }
    }

    /// <summary>
    /// Does not stop at the first change, so every stamp and category gets its broken status
    /// refreshed.
    /// </summary>
    private bool CheckPresetsBrokenStatusChanged()
    {
        bool changed = false;
        foreach (var stamp in stampsList)
        {
            var wasBroken = stamp.IsBroken;
            stamp.RefreshBrokenStatus();
            if (wasBroken != stamp.IsBroken)
                changed = true;
        }

        foreach (var cat in categoriesList)
        {
            var wasBroken = cat.IsBroken;
            cat.RefreshBrokenStatus();
            if (wasBroken != cat.IsBroken)
                changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A ParentGUID that matches no category, including Guid.Empty, resolves to noCategory.
    /// </summary>
    private StampsCategory GetNotNullCategoryForStamp(MarkerPreset stampPreset)
	{
		var category = GetCategoryByGuid(stampPreset.ParentGUID);
		if (category == null)
			category = noCategory;

		return category;
	}
		 
	private void RemoveAllCategoriesButNoCategory()
	{
		// Iterates backwards because RemoveCategory removes the entry from categoriesList.
		for (int i = categoriesList.Count - 1; i >= 0; i--) 
		{
			if (!categoriesList[i].IsNoCategory)
				RemoveCategory(categoriesList[i], noCategory);
		}
	}
	private void RemoveCategory(StampsCategory category, StampsCategory replacementCategoryForStamps)
	{
		// The stamp list is copied because SetStampCategory removes each stamp from this same
		// category while looping.
		foreach (var stamp in new List<StampType>(category.GetStamps))
		{
			SetStampCategory(stamp, replacementCategoryForStamps);
		}
		
		categoriesList.Remove(category);
	}

	/// <summary>
	/// recentChanged ends true if any removed stamp was in the recent list.
	/// </summary>
	private void RemoveStamps(List<StampType> stamps, out bool recentChanged)
	{
	    recentChanged = false;
        foreach (var stamp in stamps) 
		{
			RemoveStamp(stamp, stamp.category);
		    bool changed = recentStamps.RemoveStamp(stamp);
			recentChanged |= changed;
        }
	}

	public bool IsExistsAbreviation(string abr)
    {
		return stampsList.Exists(st => st.ABR == abr);
	}


	private void CreateNoCategory()
	{
		noCategory = new StampNoCategory();
		categoriesList.Add(noCategory);
	}	
	private void AddCategories(List<MarkerPreset> markerPresets)
	{
		for (int i = 0; i < markerPresets.Count; i++) 
		{
			var preset = markerPresets[i];
			if (preset.Role == MarkerPreset.NodeRole.Folder)
			{
				// A duplicate folder GUID keeps the existing category and only logs an error.
				if (GetCategoryByGuid(preset.GUID) == null)
				{
                    var category = new StampCategoryVim(preset);
                    categoriesList.Add(category);
				}
				else
					Debug.LogError("category with same ID already exists");
            }			
		}

	    StampsHelper.SortCategoryList(categoriesList);
	    PutNoCategoryLast();
	}

    /// <summary>
    /// Sorting can place noCategory anywhere; this moves it to the end if it is not already there.
    /// </summary>
    private void PutNoCategoryLast()
    {
        int index = categoriesList.FindIndex(cat => cat == noCategory);
        if (index >= 0 && index != categoriesList.Count - 1)
        {
            categoriesList.RemoveAt(index);
            categoriesList.Add(noCategory);
        }
    }

    /// <summary>
    /// The stamp must leave its old category, found through stamp.category, before ChangeCategory
    /// overwrites that field; otherwise it would stay listed in both.
    /// </summary>
    private void SetStampCategory(StampType stamp, StampsCategory category)
	{
		RemoveStampFromCategory(stamp);
		category.AddStamp(stamp, true);
		stamp.ChangeCategory(category);
	}

	/// <summary>
	/// Stamps are added with reSort false, and each touched category is sorted once after the loop
	/// rather than once per stamp.
	/// </summary>
	private void AddStamps(List<MarkerPreset> markerPresets)
	{
	    HashSet<StampsCategory> touchedCategories = new HashSet<StampsCategory>();
		for (int i = 0; i < markerPresets.Count; i++) 
		{
			MarkerPreset preset = markerPresets[i];
			// Node presets without an abbreviation never become stamps.
			if (preset.Role == MarkerPreset.NodeRole.Node && !string.IsNullOrEmpty(preset.StampAbbr))
			{
				if (GetStampByGuid(preset.GUID) == null)
				{
					var category = GetNotNullCategoryForStamp(preset);
					var stamp = new StampType(preset, category);
					category.AddStamp(stamp, false);
				    touchedCategories.Add(category);

					stampsList.Add(stamp);
				}
				else
					Debug.LogError("stamp with same ID already exists");
			}
		}

	    foreach (var cat in touchedCategories)
	        cat.SortStamps();

		StampsHelper.SortStampsList(stampsList);
	}

	private void RemoveStamp(StampType stamp, StampsCategory category)
	{
		RemoveStampFromCategory(stamp);
		stampsList.Remove(stamp);
	}	
	private void RemoveStampFromCategory(StampType stamp)
	{
		StampsCategory category = stamp.category;
		if (category != null)
			category.RemoveStamp(stamp);
	}
}


/// <summary>
/// Category backed by a folder preset; the name is read live from the preset Title, while the GUID
/// is cached at construction.
/// </summary>
public class StampCategoryVim : StampsCategory
{
    private string _GuidStr;
    private MarkerPreset vimData;

    public Guid GUID { get; private set; }
    public override string nameStr { get { return vimData.Title; } }


    public StampCategoryVim(MarkerPreset vimData, List<StampType> stamps = null) : base(stamps)
    {
        this.vimData = vimData;
        GUID = vimData.GUID;
        _GuidStr = vimData.GUID.ToString();
        FillPropsFromData();
    }
    public override bool IsNoCategory { get { return false; } }
    public override string id { get { return _GuidStr; } }

    public override bool IsSameGuid(Guid vimGuid)
    {
        return vimData.GUID == vimGuid;
    }

    /// <summary>
    /// Refreshes its own broken status, then lets every contained stamp react to the category
    /// change.
    /// </summary>
    public override void HandleDataChange()
    {
        FillPropsFromData();

        stamps.ForEach(st => st.HandleCategoryDataChange());
    }

    public override void RefreshBrokenStatus()
    {
        IsBroken = StampBrokenHelper.CheckPresetHasMissings(vimData);
    }

    private void FillPropsFromData()
    {
        RefreshBrokenStatus();
    }

    public override bool TryGetGuid(out Guid guid)
    {
        guid = GUID;
        return true;
    }

    public override MarkerPreset TryGetVimData()
    {
        return vimData;
    }
}


/// <summary>
/// Fallback category with a fixed id and localized caption, not backed by any preset.
/// </summary>
public sealed class StampNoCategory : StampsCategory
{
    public static string NoCategoryCaption = UserText.GetLocalizedString("No Category");
    public const string NoCategoryId = "CUSTOM_NO_CATEGORY_ID";

    public override string nameStr { get { return NoCategoryCaption; } }

    public StampNoCategory(List<StampType> stamps = null) : base(stamps)
    {
    }

    public override bool IsNoCategory { get { return true; } }
    public override string id { get { return NoCategoryId; } }

    /// <summary>
    /// Never matches, so GetCategoryByGuid cannot return the no-category entry.
    /// </summary>
    public override bool IsSameGuid(Guid vimGuid)
    {
        return false;
    }

    public override void HandleDataChange()
    {
    }

    public override bool TryGetGuid(out Guid guid)
    {
        guid = Guid.Empty;
        return false;
    }

    public override MarkerPreset TryGetVimData()
    {
        return null;
    }

    protected override StampCategoryType categoryType
    {
        get { return StampCategoryType.NoCategory; }
    }
}
