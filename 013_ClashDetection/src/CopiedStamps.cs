/*
 * Keeps a most-recent-first list of copied stamps that is shown as a special category, and raises
 * OnChanged after each change.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;

public class CopiedStamps:IGeneralCategoryData,ICategoryDataForList<IStampDataForList>
{
    public const int maxStampsInList = 3;
    public const int max = 5;

    List<StampCopy> stamps = new List<StampCopy>();
    public string id => "STAMPS_COPY_CATEGORY_CUSTOM_ID";
    public IStampDataForList Get(int i)=>stamps[i];
    public int Count => stamps.Count;
    public int order { get; set; }

    StampCategoryType ICategoryDataForList<IStampDataForList>.type => StampCategoryType.Copy;
    public string nameStr => UserText.GetLocalizedString("Copied");

    public event Action OnChanged = () => { };

    public void AddStamp(vim.Marker stampMarker)
    {
        if (stampMarker==null||!StampsHelper.IsStamp(stampMarker))
        {
            Debug.LogError("supplied wrong stamp for copied category");
            return;
        }

        {
            Statistics.AddStat(StatActionType.StampCopyMark);

            StampCopy newCopy = new StampCopy(stampMarker);

            // A new copy with the same ABR and colorEnum replaces the older entry and moves to the
            // front, so the list holds no duplicates.
            var index = stamps.FindIndex(st => st.ABR == newCopy.ABR && st.colorEnum == newCopy.colorEnum);
            if (index >= 0)
            {
                stamps.RemoveAt(index);
            }
            stamps.Insert(0, newCopy);
        }
        // At most max entries are kept, so adding a sixth distinct stamp drops the oldest entry at
        // the end. Removing one entry is enough, because each call adds only one.
        if (stamps.Count > max)
        {
            stamps.RemoveAt(stamps.Count - 1);
        }
        OnChanged();
    }
    public void Clear()
    {
        if (stamps.Count>0)
        {
            stamps.Clear();
            OnChanged();
        }
    }
}
