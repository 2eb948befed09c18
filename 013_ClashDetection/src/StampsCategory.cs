/*
 * Base for a stamp category that owns a list of StampType and exposes it to list UIs. The same
 * list is exposed through explicit interface implementations, typed both as StampType and as
 * IStampDataForList. Subclasses supply identity, name and preset data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

public abstract class StampsCategory : ICategoryDataForList<StampType>, IGotName, UIHelper.IElementsHolder<StampType>, IGeneralCategoryData, ICategoryDataForList<IStampDataForList>, UIHelper.IElementsHolder<IStampDataForList>
{
    public abstract bool IsSameGuid(Guid vimGuid);

    public abstract string nameStr { get; }
    public abstract bool IsNoCategory { get; }
    public abstract void HandleDataChange();
    
    public abstract bool TryGetGuid(out Guid guid);
    public abstract MarkerPreset TryGetVimData();
    public abstract string id { get; }
    
    /// <summary>
    /// Returns the live list, so callers that change it change the category's contents.
    /// </summary>
    public List<StampType> GetStamps { get { return stamps; } }
    protected List<StampType> stamps { get; private set; }
    public bool IsBroken { get; set; }

    /// <summary>
    /// Copies the given stamps into a new list, so later changes to the caller's list do not affect
    /// the category.
    /// </summary>
    public StampsCategory(List<StampType> stamps = null)
    {
        this.stamps = new List<StampType>();
        if (stamps != null)
            this.stamps.AddRange(stamps);

        SortStamps();
    }

    /// <summary>
    /// Passing false lets bulk adders defer sorting and call SortStamps once.
    /// </summary>
    public void AddStamp(StampType stamp, bool reSort)
    {
        stamps.Add(stamp);
        if (reSort)
            SortStamps();
    }

    public void SortStamps()
    {
        StampsHelper.SortStampsList(stamps);
    }
	
    /// <summary>
    /// Returns false if the stamp was not in this category.
    /// </summary>
    public bool RemoveStamp(StampType stamp)
    {
		return stamps.Remove(stamp);
	}

    /// <summary>
    /// The base category is never broken; StampCategoryVim overrides this with a check on its
    /// preset.
    /// </summary>
    public virtual void RefreshBrokenStatus()
    {
        IsBroken = false;
    }


    protected virtual StampCategoryType categoryType { get { return StampCategoryType.Regular; } }
    public StampCategoryType type { get { return categoryType; } }

    #region iface ICategoryDataForList
    int UIHelper.IElementsHolder<StampType>.Count { get { return stamps.Count; } }
    StampType UIHelper.IElementsHolder<StampType>.Get(int i) { return stamps[i]; }

	StampCategoryType ICategoryDataForList<IStampDataForList>.type { get { return categoryType; } }
	int UIHelper.IElementsHolder<IStampDataForList>.Count { get { return stamps.Count; } }
	IStampDataForList UIHelper.IElementsHolder<IStampDataForList>.Get(int i) { return stamps[i]; }
	#endregion
}
