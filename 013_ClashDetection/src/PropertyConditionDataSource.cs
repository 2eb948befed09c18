/*
 * Supplies the data a property-condition editor needs: categories, properties and the values of a
 * property, loaded asynchronously from SceneBuilder's tree model, plus short lists of recently
 * used categories and properties. Each Get or TryGet call builds a callback that turns the model's
 * result into plain data and passes it on with the caller's TreeModelCancelation, whose token is
 * also handed to the model so the request can be cancelled. Values are exposed through
 * IValuesAccessor so a caller can page through them; boolean properties get a fixed two-entry
 * accessor without any model request. The recent lists persist until DropCache, and
 * HandleUserAttribsRemove prunes them when user attributes are deleted.
 */
using System.Collections.Generic;
using System.Linq;

public class CategoryData : IHasCaption
{
  public const string NewCategoryInternalName = "__NEW__";

  private const string ItemCategoryDisplayName = "Item";
  private const string ItemCategoryInternalName = "LcOaNode";

  public ralveto.Project.Props5.Search.PropertyCondition.NameType NameType { get; }

  /// <summary>
  /// A category is new when its internal name is the __NEW__ sentinel; force-recent categories,
  /// matched by display or internal name, are added to the recent list on load and are never picked
  /// for trimming.
  /// </summary>
  public bool IsNew { get { return NameType.Internal == NewCategoryInternalName; } }
  public bool IsForceRecent { get { return NameType.Value == ItemCategoryDisplayName || NameType.Internal == ItemCategoryInternalName; } }

  public string Caption { get { return NameType.Value; } }
  public string InternalName { get { return NameType.Internal; } }
  public long Hash { get { return NameType.Hash; } }

  public CategoryData(ralveto.Project.Props5.Search.PropertyCondition.NameType nameType)
  {
    this.NameType = nameType;
  }

  /// <summary>
  /// Two categories are the same when their NameType values are equal; null never matches.
  /// </summary>
  public bool IsSame(CategoryData other)
  {
    return other != null && NameType.equals(other.NameType);
  }
}

public class PropertyConditionDataSource
{
  public interface IValuesAccessor
  {
    string RequestSourceString { get; }
    bool IsComplete { get; }
    int ValuesCount { get; }
    int Get(List<ValueData> buffer, int indx, int count);
  }

  public class ValuesBoolAccessor : IValuesAccessor
  {
    public string RequestSourceString { get { return null; } }
    public bool IsComplete { get { return true; } }
    public int ValuesCount { get { return 2; } }

    /// <summary>
    /// Copies a clamped slice of the two boolean values into buffer and returns how many were
    /// added: with indx 1 and count 5, count becomes 1 and one value is added; with indx 2 or more
    /// nothing is added and 0 is returned.
    /// </summary>
    public int Get(List<ValueData> buffer, int indx, int count)
    {
      if (indx >= ValuesCount)
        return 0;

      if ((indx + count) > ValuesCount)
        count = ValuesCount - indx;

      int end = indx + count;
      for (int i = indx; i < end; i++)
        buffer.Add(ValueData.BooleanValues[i]);
      return count;
    }
  }

  public class ValuesResultAccessor : IValuesAccessor
  {
    private SceneBuilder.TreeModelResultAttribValues valuesResult;
    /// <summary>
    /// Reused across Get calls to receive raw values before they are wrapped as ValueData.
    /// </summary>
    private System.Collections.Generic.List<ralveto.Project.Props5.Value> rawValuesBuffer;

    public string RequestSourceString { get; }
    public bool IsComplete { get; }
    public int ValuesCount { get { return valuesResult.Count; } }

    public ValuesResultAccessor(SceneBuilder.TreeModelResultAttribValues valuesResult, bool isComplete, string requestSourceString)
    {
      this.valuesResult = valuesResult;
      this.IsComplete = isComplete;
      this.RequestSourceString = requestSourceString;
      this.rawValuesBuffer = new System.Collections.Generic.List<ralveto.Project.Props5.Value>();
    }

    public int Get(List<ValueData> buffer, int indx, int count)
    {
      // Cleared first so values from an earlier page are not wrapped again.
      rawValuesBuffer.Clear();
      int parsedCount = valuesResult.Get(rawValuesBuffer, indx, count);
      foreach (var rawValue in rawValuesBuffer)
        buffer.Add(new ValueData(rawValue));
      return parsedCount;
    }
  }

  private const int MaxRecentCategories = 5;

  private List<CategoryData> recentCategories = new List<CategoryData>();
  private RecentPropertyTracker recentProperties = new RecentPropertyTracker();

  public bool IsBusy { get { return SceneBuilder.Instance.TreeModel.IsBusy; } }

  public void DropCache()
  {
    recentCategories.Clear();
    recentProperties.Clear();
  }

  public void GetAllCategories(System.Action<List<CategoryData>, TreeModelCancelation> callback,
    TreeModelCancelation cancelation)
  {
    // Runs when the model answers; on cancel or error it logs and a non-null callback still
    // receives an empty list, so the caller hears back whatever the result.
    System.Action<SceneBuilder.TreeModelResultCategories> modelCallback = (result) =>
    {
      var categories = new List<CategoryData>();
      if (result.Result == SceneBuilder.TreeModelResult.OK)
      {
        foreach (var nameType in result.Categories)
        {
          var category = new CategoryData(nameType);
          // Force-recent categories seen in the full list are added to the recent list without the
          // size trim that MarkCategoryAsRecent applies.
          if (category.IsForceRecent && !recentCategories.Any(x => x.IsSame(category)))
            recentCategories.Add(category);
          categories.Add(category);
        }
      }
      else if (result.Result == SceneBuilder.TreeModelResult.UserCancel)
      {
        UnityEngine.Debug.LogError("Canceled loading categories");
      }
      else
      {
        UnityEngine.Debug.LogError("Error loading categories");
      }

      if (callback != null)
        callback(categories, cancelation);
    };

    SceneBuilder.Instance.TreeModel.RequestCategories(modelCallback, cancelation.Token);
  }

  public List<CategoryData> GetRecentCategories()
  {
    return recentCategories;
  }

  public void MarkCategoryAsRecent(CategoryData category)
  {
    if (category == null)
      return;

    // A category already in the list is neither added again nor moved, so the order reflects when
    // each was first marked.
    if (!recentCategories.Any(x => x.IsSame(category)))
      recentCategories.Add(category);

    // Only one entry is trimmed per call, the earliest one that is not force-recent; with five
    // entries, marking a new sixth removes the oldest ordinary one.
    if (recentCategories.Count > MaxRecentCategories)
    {
      var removeCategory = recentCategories.First(x => !x.IsForceRecent);
      if (removeCategory != null)
        recentCategories.Remove(removeCategory);
    }
  }

  /// <summary>
  /// Forgets recent properties for the removed attributes, then drops any recent category whose
  /// hash no longer appears among the categories reloaded from UserProps.DataUtil.
  /// </summary>
  public void HandleUserAttribsRemove(List<ralveto.db.UserAttrib> attribs)
  {
    // A set, so several removed attributes in one category lead to a single lookup.
    var affectedCategories = new HashSet<long>();

    foreach (var attrib in attribs)
    {
      var categoryHash = attrib.CategoryAsNameType.Hash;
      affectedCategories.Add(categoryHash);

      var userProperty = new UserPropertyData(attrib);
      recentProperties.Remove(userProperty);
    }

    string loadCategoriesError;
    var allCategories = UserProps.DataUtil.LoadCategories(out loadCategoriesError);
    var removedCategoryHashes = new List<long>();
    if (string.IsNullOrEmpty(loadCategoriesError))
    {
      foreach (var affectedHash in affectedCategories)
      {
        var found = allCategories.Any(x => x.Hash == affectedHash);
        if (!found)
          removedCategoryHashes.Add(affectedHash);
      }

      foreach (var removedHash in removedCategoryHashes)
        recentCategories.RemoveAll(x => x.Hash == removedHash);
    }
    else
    {
      // Without the reloaded categories the removed ones cannot be told apart, so the whole recent
      // category list is cleared.
      UnityEngine.Debug.LogError("Recent Categories: Failed to check if some User Categories were removed - clearing list");
      recentCategories.Clear();
    }
  }

  public void GetAllProperties(CategoryData category, System.Action<List<PropertyData>, TreeModelCancelation> callback,
    TreeModelCancelation cancelation)
  {
    System.Action<SceneBuilder.TreeModelResultAttribs> modelCallback = (result) =>
    {
      var properties = new List<PropertyData>();
      if (result.Result == SceneBuilder.TreeModelResult.OK)
      {
        foreach (var attrib in result.Attribs)
        {
          var property = new PropertyData(attrib);
          properties.Add(property);
        }
      }
      else if (result.Result == SceneBuilder.TreeModelResult.UserCancel)
      {
        UnityEngine.Debug.LogError("Canceled loading properties");
      }
      else
      {
        UnityEngine.Debug.LogError("Error loading properties");
      }

      if (callback != null)
        callback(properties, cancelation);
    };

    SceneBuilder.Instance.TreeModel.RequestAttribs(category.NameType, modelCallback, cancelation.Token);
  }

  public void GetPropertiesBySearch(string searchString, System.Action<List<PropertyData>, TreeModelCancelation> callback,
    TreeModelCancelation cancelation)
  {
    System.Action<SceneBuilder.TreeModelResultAttribsByNameContains> modelCallback = (result) =>
    {
      var properties = new List<PropertyData>();
      if (result.Result == SceneBuilder.TreeModelResult.OK)
      {
        foreach (var attrib in result.Attribs)
        {
          var property = new PropertyData(attrib);
          properties.Add(property);
        }
      }
      else if (result.Result == SceneBuilder.TreeModelResult.UserCancel)
      {
        UnityEngine.Debug.LogError("Canceled searching properties");
      }
      else
      {
        UnityEngine.Debug.LogError("Error searching properties");
      }

      if (callback != null)
        callback(properties, cancelation);
    };

    SceneBuilder.Instance.TreeModel.RequestAttribsByNameContains(searchString, modelCallback, cancelation.Token);
  }

  /// <summary>
  /// Returns a new empty list for a null category; otherwise the tracker's list for that category.
  /// </summary>
  public List<PropertyData> GetRecentProperties(CategoryData category)
  {
    if (category != null)
      return recentProperties.GetValues(category);
    else
      return new List<PropertyData>();
  }

  public void MarkPropertyAsRecent(PropertyData property)
  {
    recentProperties.Add(property);
  }

  public void TryGetAllValuesAccess(PropertyData property, System.Action<IValuesAccessor, TreeModelCancelation> callback,
    TreeModelCancelation cancelation, double timeoutSeconds = 0.0)
  {
    // Boolean properties have a known two-value domain, so the callback runs at once, before this
    // method returns, and no model request is made.
    if (property.ValueType == ralveto.db.AttribBase.ValueType.Bool)
    {
      var boolAccessor = new ValuesBoolAccessor();
      if (callback != null)
        callback(boolAccessor, cancelation);

      return;
    }

    System.Action<SceneBuilder.TreeModelResultAttribValues> modelCallback = (result) =>
    {
      var accessor = TryParseValuesResult(result, null);
      if (callback != null)
        callback(accessor, cancelation);
    };

    SceneBuilder.Instance.TreeModel.RequestAttribValues(property.Attribute, modelCallback, cancelation.Token, timeoutSeconds);
  }

  public void TryGetValuesAccessBySearch(string searchString, PropertyData property, 
    System.Action<IValuesAccessor, TreeModelCancelation> callback, TreeModelCancelation cancelation, double timeoutSeconds = 0.0)
  {
    System.Action<SceneBuilder.TreeModelResultAttribValues> modelCallback = (result) =>
    {
      var accessor = TryParseValuesResult(result, searchString);
      if (callback != null)
        callback(accessor, cancelation);
    };

    // Unit settings are read here and captured by value, so the formatter passed to the model uses
    // the settings current when the request was made, even if they change later.
    var units = UnitsConverter.CurrentLinearUnits;
    var metersPrecision = UnitsConverter.CurrentDecimalPrecision;
    var feetPrecision = UnitsConverter.CurrentFractionPrecision;
    var anglePrecision = UnitsConverter.CurrentAngularUnits;
    System.Func<ralveto.db.AttribBase.ValueType, ralveto.db.DoubleLongUnion, string> additionalFormatter = (valueType, doubleLong) =>
    {
      return UnitsConverter.FormatDoubleLongToString_THREAD_SAFE(valueType, doubleLong, units, metersPrecision, feetPrecision, anglePrecision);
    };

    SceneBuilder.Instance.TreeModel.RequestAttribValuesContains(property.Attribute, searchString,
      additionalFormatter, modelCallback, cancelation.Token, timeoutSeconds);
  }

  /// <summary>
  /// Maps a model result to an accessor: OK gives a complete one, a user cancel with some values
  /// already loaded gives an incomplete one, and a cancel with none or any other result gives null,
  /// which the callback then receives.
  /// </summary>
  private IValuesAccessor TryParseValuesResult(SceneBuilder.TreeModelResultAttribValues requestResult, string requestSourceString)
  {
    IValuesAccessor accessor = null;
    if (requestResult.Result == SceneBuilder.TreeModelResult.OK)
    {
      accessor = new ValuesResultAccessor(requestResult, true, requestSourceString);
    }
    else if (requestResult.Result == SceneBuilder.TreeModelResult.UserCancel)
    {
      if (requestResult.Count > 0)
        accessor = new ValuesResultAccessor(requestResult, false, requestSourceString);
    }
    else
    {
      // A non-empty search string marks the request as a search, which selects the message.
      UnityEngine.Debug.LogError(string.IsNullOrEmpty(requestSourceString)
        ? "Error loading values" : "Error searching values");
    }
    return accessor;
  }
}
