/*
 * Keeps a most-recent-first list of at most five stamp types and exposes it as the Recent stamp
 * category for list UIs, with its localized name, a fixed id, indexed access and a list of GUID
 * strings.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

public class RecentStamps : IGeneralCategoryData, ICategoryDataForList<IStampDataForList>, IGotName, UIHelper.IElementsHolder<IStampDataForList>
{
  public const int maxStampsInList = 3;
  public const int max = 5;
  private List<StampType> stamps = new List<StampType>();

  public string id => "STAMPS_RECENT_CATEGORY_CUSTOM_ID";
  public int order { get; set; }

  /// <summary>
  /// A new stamp goes to the front, and the oldest entry is dropped beyond max. A stamp already in
  /// the list moves to the front. Returns true only when the order changed. Example: [A,B,C,D,E]
  /// plus F gives [F,A,B,C,D]; then adding C gives [C,F,A,B,D]; adding C again returns false.
  /// </summary>
  public bool AddStamp(StampType stamp)
  {
    bool changed = false;
    if (stamp != null)
    {
      int oldIndex = stamps.FindIndex(s => s == stamp);
      if (oldIndex < 0)
      {
        stamps.Insert(0, stamp);
        if (stamps.Count > max)
        {
          stamps.RemoveAt(stamps.Count - 1);
        }
        changed = true;
      }
      else if (oldIndex != 0)
      {
        stamps.RemoveAt(oldIndex);
        stamps.Insert(0, stamp);
        changed = true;
      }
    }
    return changed;
  }

  public bool RemoveStamp(StampType stamp)
  {
    bool changed = false;
    if (stamps.Remove(stamp))
    {
      changed = true;
    }
    return changed;
  }

  string IGotName.nameStr => UserText.GetLocalizedString("Recent");
  StampCategoryType ICategoryDataForList<IStampDataForList>.type => StampCategoryType.Recent;

  public IStampDataForList Get(int i)
  {
    return stamps[i];
  }

  public int Count => stamps.Count;

  public List<string> GetGuids()
  {
    // The GUIDs come out in the same most-recent-first order as the list.
    return stamps.ConvertAll(st => st.GUID.ToString());
  }
}
