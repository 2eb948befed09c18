/*
 * Reads the graphic overrides of a 3D view and turns them into MaterialDesc entries that later
 * lookups use to colour exported elements. CalculateOverrides takes category overrides first, then
 * each visible parameter filter in name order, and records which elements each filter matches in
 * the host document and in each loaded link. TryFindOverrides then resolves the current scene
 * element against that state, preferring filter matches over the category fallback. All state is
 * static, so CalculateOverrides has to run before TryFindOverrides. Assemblies is rebuilt on each
 * call, while the two public dictionaries are only added to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using amazon.lib;

namespace RevitToBeldelin
{
  public static class ColorOverrides
  {
    /// <summary>
    /// Assembly instance id to its member ids, taken from the current document only;
    /// TryFindOverrides uses it so a member also matches overrides aimed at its assembly.
    /// </summary>
    private static Dictionary<ElementId, ICollection<ElementId>> Assemblies { get; } = 
      new Dictionary<ElementId, ICollection<ElementId>>();

    /// <summary>
    /// Per document (host or link), each filter-derived MaterialDesc with the set of element ids
    /// that filter matched in that document.
    /// </summary>
    public static Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>> MaterialOverrides { get; } = 
      new Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>>();
    /// <summary>
    /// Category id to the fallback MaterialDesc used when no filter override matches the element.
    /// </summary>
    public static Dictionary<ElementId, MaterialDesc> MatCatOverrides { get; } = 
      new Dictionary<ElementId, MaterialDesc>();
    private static View3D View { get; set; }

    public static void CalculateOverrides(ElementId viewId)
    {
      // If the id is not a View3D, the method returns before any state is touched.
      ColorOverrides.View = DocumentStack.GetCurrentDocument().GetElement(viewId) as View3D;
      if (ColorOverrides.View == null)
      {
        return;
      }
      CreateAssembliesList();
      // The host document goes first in documentList; a link is added only when GetLinkDocument
      // returns a document.
      var collector = new FilteredElementCollector((Document) DocumentStack.GetCurrentDocument());
      collector.OfCategory(BuiltInCategory.OST_RvtLinks);
      var documentList = new List<Document>();
      documentList.Add(DocumentStack.GetCurrentDocument());
      foreach (var current in collector)
      {
        if (current is RevitLinkInstance linkedInstance)
        {
          var linkDoc = linkedInstance.GetLinkDocument();
          if (linkDoc != null)
          {
            documentList.Add(linkDoc);
          }
        }
      }

      var values = Enum.GetValues(typeof (BuiltInCategory));
      var categories = DocumentStack.GetCurrentDocument().Settings.Categories;
      // Every BuiltInCategory value is tried; the indexer can throw or return null for values this
      // document lacks, and both cases are skipped.
      foreach (BuiltInCategory builtInCategory in values)
      {
        Category category = null;
        try
        {
          category = categories[builtInCategory];
          if(category == null)
            continue;
        }
        catch
        {
          continue;
        }
        try
        {
          var graphicSettings = ColorOverrides.View.GetCategoryOverrides(category.Id);
          // A category counts as overridden when its surface pattern id is a real id (above -1) or
          // its transparency is above 0; the ContainsKey check keeps the first entry per category.
          if (graphicSettings != null && (graphicSettings.SurfaceForegroundPatternId.IntegerValue > -1 || graphicSettings.Transparency > 0))
          {
            if (!MatCatOverrides.ContainsKey(category.Id))
            {
              var materialDesc = new MaterialDesc(graphicSettings, category.Name);
              MatCatOverrides.Add(category.Id, materialDesc);
            }
          }
        }
        catch (Exception ex)
        {
          Log.WriteOnce("Error at CalculateOverrides : '" + ex.Message + "'");
        }
      }

      var dictionaryFilters = new Dictionary<string, ElementId>();
      foreach (var key in ColorOverrides.View.GetFilters())
      {
        if (ColorOverrides.View.GetFilterVisibility(key) && DocumentStack.GetCurrentDocument().GetElement(key) is ParameterFilterElement parameterFilterElement)
          dictionaryFilters.Add(parameterFilterElement.Name, key);
      }

      // Ordering by filter name makes the category fallback predictable: for a category without
      // its own override, the alphabetically first qualifying filter wins, because later ones fail
      // the ContainsKey check.
      foreach (KeyValuePair<string, ElementId> keyValue in dictionaryFilters.OrderBy(key => key.Key))
      {
        var filterOverrides = ColorOverrides.View.GetFilterOverrides(keyValue.Value);
        if (DocumentStack.GetCurrentDocument().GetElement(keyValue.Value) is ParameterFilterElement element1)
        {
          var categories1 = element1.GetCategories();
          if (categories1.Count > 0)
          {
            foreach (var key in categories1)
            {
              var filter = element1.GetElementFilter();
              // Only a filter with no element filter and a set surface pattern becomes a category
              // fallback, and only if the resulting MaterialDesc has a surface colour or
              // transparency.
              if (!ColorOverrides.MatCatOverrides.ContainsKey(key) && filterOverrides.SurfaceForegroundPatternId.IntegerValue > -1 && filter == null)
              {
                var materialDesc = new MaterialDesc(filterOverrides, element1.Name);
                if (materialDesc.HasSurfaceColor || materialDesc.HasTransparency)
                  ColorOverrides.MatCatOverrides.Add(key, materialDesc);
              }
            }
          }

          // The try wraps the whole loop, so an exception for one document is logged and the
          // remaining documents for this filter are skipped.
          try
          {
            foreach (var document in documentList)
            {
              GetOverridesForDocument(document, filterOverrides, element1);
            }
          }
          catch (Exception ex)
          {
            DorviLin.SLog.Write("Exception occurred during getting filters {0}", ex.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Candidate ids are the current element plus the first assembly found that contains it. Each
    /// MaterialDesc whose id set holds a candidate is collected once per hit. No hits falls back to
    /// the current category's entry or null, one hit returns that entry, and several are combined
    /// into a new MaterialDesc.
    /// </summary>
    public static MaterialDesc TryFindOverrides(Document doc)
    {
      MaterialDesc matDesc = null;
      var list1 = new List<ElementId>();
      list1.Add(DocumentStack.GetCurrentScene().CurrentElementId);
      var flag = false;
      foreach (var key1 in Assemblies)
      {
        foreach (var key2 in key1.Value)
        {
          if (key2 == DocumentStack.GetCurrentScene().CurrentElementId)
          {
            list1.Add(key1.Key);
            flag = true;
            break;
          }
        }

        if (flag)
          break;
      }

      var matDescList = new List<MaterialDesc>();
      if (MaterialOverrides.TryGetValue(doc, out var matOverride) && matOverride.Count != 0)
      {
        foreach (var key1 in matOverride)
        {
          foreach (var key2 in key1.Value)
          {
            foreach (var key3 in list1)
            {
              if (key3 == key2)
                matDescList.Add(key1.Key);
            }
          }
        }
      }

      switch (matDescList.Count)
      {
        case 0:
          if (MatCatOverrides.TryGetValue(DocumentStack.GetCurrentScene().CurrentCategoryId, out matDesc))
            return matDesc;
          return null;
        case 1:
          return matDescList[0];
        default:
          return new MaterialDesc(matDescList);
      }
    }

    private static void CreateAssembliesList()
    {
      // Only assemblies of the current document are collected, and the map is cleared first so it
      // reflects just this run.
      var list = new FilteredElementCollector(DocumentStack.GetCurrentDocument()).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().ToList();
      Assemblies.Clear();
      foreach (var instance in list)
      {
        if(!Assemblies.ContainsKey(instance.Id))
          Assemblies.Add(instance.Id, instance.GetMemberIds());
      }
    }

    /// <summary>
    /// Creates this document's entry in MaterialOverrides even when nothing ends up added, then
    /// gathers the ids the filter matches and stores them under a MaterialDesc built from the
    /// filter's overrides.
    /// </summary>
    private static void GetOverridesForDocument(
      Document document,
      OverrideGraphicSettings graphicSettings,
      ParameterFilterElement filterElement)
    {
      if (!MaterialOverrides.TryGetValue(document, out var dictionary))
      {
        dictionary = new Dictionary<MaterialDesc, ICollection<ElementId>>();
        MaterialOverrides.Add(document, dictionary);
      }

      ISet<ElementId> elementIdSet = new HashSet<ElementId>();
      var filter1 = filterElement.GetElementFilter();
      try
      {
        var categories = filterElement.GetCategories();
        if (categories.Count > 0)
        {
          foreach (var key in categories)
          {
            Category.GetCategory(DocumentStack.GetCurrentDocument(), key);
            var filteredElementCollector = new FilteredElementCollector(document).OfCategoryId(key).WhereElementIsNotElementType();
            // Categories with no non-type elements in this document add nothing.
            if (Enumerable.Count(filteredElementCollector) > 0)
            {
              // Equal paths mean the host document. There the element filter is applied directly.
              // In a link, a category-only filter takes every element, and a rule filter goes to
              // RvFilter.ApplyFilter2020, whose returned set replaces elementIdSet.
              if (DocumentStack.GetCurrentDocument().PathName == document.PathName)
              {
                if (filter1 != null)
                  filteredElementCollector.WherePasses(filter1);
                foreach (var element in filteredElementCollector)
                  elementIdSet.Add(element.Id);
              }
              else if (filter1 == null)
              {
                foreach (var element in filteredElementCollector)
                  elementIdSet.Add(element.Id);
              }
              else
                elementIdSet = RvFilter.ApplyFilter2020(elementIdSet, filterElement, filteredElementCollector);
            }
          }
        }
        else
        {
          // Without categories, the host collects elements only when the filter has rules, so a
          // rule-less filter matches nothing there.
          var filteredElementCollector = new FilteredElementCollector(document).WhereElementIsNotElementType();
          if (DocumentStack.GetCurrentDocument().PathName == document.PathName)
          {
            var filter2 = filterElement.GetElementFilter();
            if (filter2 != null)
            {
              filteredElementCollector.WherePasses(filter2);
              foreach (var element in filteredElementCollector)
                elementIdSet.Add(element.Id);
            }
          }
          else
            elementIdSet = RvFilter.ApplyFilter2020(elementIdSet, filterElement, filteredElementCollector);
        }
      }
      catch (Exception ex)
      {
        // After an exception the ids gathered so far are still used below.
        Log.Write("Exception ocured in GetOverridesForDocument2020: " + ex.Message);
      }

      // The set is stored only when the surface pattern is visible or a projection line pattern is
      // set, at least one id matched, and the description has a surface colour or transparency.
      if (!(graphicSettings.IsSurfaceForegroundPatternVisible || graphicSettings.ProjectionLinePatternId.IntegerValue != -1))
        return;
      
      var materialDesc = new MaterialDesc(graphicSettings, filterElement.Name);
      if (elementIdSet.Count <= 0 || !materialDesc.HasSurfaceColor && !materialDesc.HasTransparency)
        return;

      dictionary.Add(materialDesc, (ICollection<ElementId>) elementIdSet);
    }
  }
}
