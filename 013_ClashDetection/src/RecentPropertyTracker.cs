/*
 * Keeps recently used properties grouped by category hash, capped at five per category and thirty
 * overall. Add appends only properties not already present and then trims; Remove deletes matching
 * entries and drops a category once it is empty.
 */
using System.Collections.Generic;
using System.Linq;

public class RecentPropertyTracker
{
  private const int MaxTotal = 30;
  private const int MaxPerCategory = 5;

  private Dictionary<long, List<PropertyData>> dict = new Dictionary<long, List<PropertyData>>();

  public void Add(PropertyData property)
  {
    if (property == null)
      return;

    if (property.Category == null)
    {
      UnityEngine.Debug.LogErrorFormat("Property {0} does not have category", property.Caption);
      return;
    }

    List<PropertyData> categoryValues;
    if (!dict.TryGetValue(property.Category.Hash, out categoryValues))
    {
      categoryValues = new List<PropertyData>();
      dict.Add(property.Category.Hash, categoryValues);
    }

    if (!categoryValues.Any(x => x.IsSame(property)))
      categoryValues.Add(property);

    // Per-category cap: adding a sixth property to a category removes that category's earliest
    // entry.
    if (categoryValues.Count > MaxPerCategory)
      categoryValues.Remove(categoryValues.First());

    var total = GetTotalCount();
    // Global cap: one entry is removed from the first list that enumerating the dictionary yields,
    // and that category is dropped if it empties.
    if (total > MaxTotal)
    {
      var firstCategoryKVP = dict.First();
      categoryValues = firstCategoryKVP.Value;
      categoryValues.Remove(categoryValues.First());
      if (categoryValues.Count == 0)
        dict.Remove(firstCategoryKVP.Key);
    }
  }

  public void Remove(PropertyData property) 
  {
    if (property == null)
      return;

    if (property.Category == null)
    {
      UnityEngine.Debug.LogErrorFormat("Property {0} does not have category", property.Caption);
      return;
    }

    List<PropertyData> categoryValues;
    if (dict.TryGetValue(property.Category.Hash, out categoryValues))
    {
      categoryValues.RemoveAll(x => x.IsSame(property));
      if (categoryValues.Count == 0)
        dict.Remove(property.Category.Hash);
    }
  }

  /// <summary>
  /// Returns the stored list itself when the category has entries, so changes to it affect the
  /// tracker; otherwise a new empty list.
  /// </summary>
  public List<PropertyData> GetValues(CategoryData category)
  {
    List<PropertyData> categoryValues;
    if (!dict.TryGetValue(category.Hash, out categoryValues))
      categoryValues = new List<PropertyData>();

    return categoryValues;
  }

  public void Clear()
  {
    dict.Clear();
  }

  private int GetTotalCount()
  {
    int count = 0;
    foreach (var tracker in dict.Values)
      count += tracker.Count;

    return count;
  }
}
