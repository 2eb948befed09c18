/*
 * Builds color and transparency overrides from a 3D view, as a first step, for a later per-element
 * lookup. CalculateOverrides first takes category overrides, then visible parameter filters.
 * Category-only filters go into MatCatOverrides, keyed by category id. Rule-based filters are
 * resolved to element ids in the host document and in each loaded linked document, and stored in
 * MaterialOverrides. TryFindOverrides then matches the current scene element, or its assembly,
 * against those ids, and falls back to the category map. All state is static and shared, so
 * CalculateOverrides must run before lookups, and only Assemblies is cleared on each run.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace RevitToBeldelin
{
    public static class ColorOverrides
    {
        /// <summary>
        /// Maps a category id to its override. A ContainsKey check guards every add, so the first
        /// override found for a category stays.
        /// </summary>
        public static Dictionary<ElementId, MaterialDesc> MatCatOverrides { get; } = new Dictionary<ElementId, MaterialDesc>();
        /// <summary>
        /// Holds, for each document, every filter-derived override together with the element ids it
        /// covers.
        /// </summary>
        public static Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>> MaterialOverrides { get; } = new Dictionary<Document, Dictionary<MaterialDesc, ICollection<ElementId>>>();
        /// <summary>
        /// Maps an assembly instance id of the current document to its member ids. It is rebuilt on
        /// each CalculateOverrides call.
        /// </summary>
        private static Dictionary<ElementId, ICollection<ElementId>> Assemblies { get; } = new Dictionary<ElementId, ICollection<ElementId>>();
        private static View3D View { get; set; }

        public static void CalculateOverrides(ElementId viewId)
        {
            // A missing id, or any element that is not a View3D, gives null, and the method then
            // returns with no state changed.
            View = DocumentStack.GetCurrentDocument().GetElement(viewId) as View3D;
            if (View == null)
            {
                return;
            }

            CreateAssembliesList();

            // Gathers the linked documents so rule-based filters are also evaluated inside links.
            // Unloaded links return null from GetLinkDocument and are left out.
            FilteredElementCollector links_a = new FilteredElementCollector(DocumentStack.GetCurrentDocument());
            links_a.OfCategory(BuiltInCategory.OST_RvtLinks);
            List<Document> _docs_p = new List<Document>() { DocumentStack.GetCurrentDocument() };
            foreach (Element link in links_a)
            {
                if (link is RevitLinkInstance link_i)
                {
                    Document link_doc = link_i.GetLinkDocument();
                    if (link_doc != null)
                    {
                        _docs_p.Add(link_doc);
                    }
                }
            }

            // Walks every BuiltInCategory value, because the categories indexer can throw or
            // return null for values that do not exist in this document.
            System.Array values = System.Enum.GetValues(typeof(BuiltInCategory));
            Categories cats = DocumentStack.GetCurrentDocument().Settings.Categories;
            foreach (BuiltInCategory catId in values)
            {
                Category cat = null;
                try
                {
                    cat = cats[catId];
                    if (cat == null)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                try
                {
                    OverrideGraphicSettings graphicSettings = View.GetCategoryOverrides(cat.Id);
                    if (graphicSettings != null)
                    {
                        // A fill pattern id above -1 means a pattern is set, since the invalid id
                        // is -1. Either a pattern or any transparency counts as an override.
                        if (graphicSettings.ProjectionFillPatternId.IntegerValue > -1 || graphicSettings.Transparency > 0)
                        {
                            if (!(MatCatOverrides.ContainsKey(cat.Id)))
                            {

                                MaterialDesc mat = new MaterialDesc(graphicSettings, cat.Name);
                                MatCatOverrides.Add(cat.Id, mat);

                            }
                        }
                    }

                }
                catch (System.Exception ex)
                {
                    amazon.lib.Log.WriteOnce("Error at CalculateOverrides : '" + ex.Message + "'");
                }

            }

            // Keyed by filter name so the next loop visits filters in alphabetical order. That
            // order decides which filter claims a category first.
            Dictionary<string, ElementId> filtersNames = new Dictionary<string, ElementId>();
            foreach (ElementId filter in View.GetFilters())
            {
                if (View.GetFilterVisibility(filter))
                {
                    ParameterFilterElement filterParameter = DocumentStack.GetCurrentDocument().GetElement(filter) as ParameterFilterElement;
                    if (filterParameter != null)
                    {
                        filtersNames.Add(filterParameter.Name, filter);
                    }
                }
            }

            foreach (KeyValuePair<string, ElementId> elemt in filtersNames.OrderBy(key => key.Key))
            {
                OverrideGraphicSettings graphicSettings = View.GetFilterOverrides(elemt.Value);
                ParameterFilterElement filterElement = DocumentStack.GetCurrentDocument().GetElement(elemt.Value) as ParameterFilterElement;
                if (filterElement != null)
                {
                    ICollection<ElementId> categoryIds = filterElement.GetCategories();
                    if (categoryIds.Count > 0)
                    {
                        foreach (ElementId catId in categoryIds)
                        {

                            // Only filters with no rule parameters, meaning they apply to whole
                            // categories, feed the category map. Categories already set by a
                            // direct category override keep it.
                            if (!MatCatOverrides.ContainsKey(catId) && graphicSettings.ProjectionFillPatternId.IntegerValue > -1 && filterElement.GetRuleParameters().Count == 0)
                            {
                                MaterialDesc mat = new MaterialDesc(graphicSettings, filterElement.Name);
                                if (mat.HasSurfaceColor || mat.HasTransparency)
                                {
                                    MatCatOverrides.Add(catId, mat);
                                }
                            }
                        }
                    }

                    // Rule-based filters resolve matching element ids in every collected document.
                    // Any exception while building or applying the rules is swallowed, so that
                    // filter is skipped.
                    foreach (ElementId parameter in filterElement.GetRuleParameters())
                    {
                        try
                        {
                            ElementParameterFilter elementParameterFilter = new ElementParameterFilter(filterElement.GetRules());
                            filterElement.GetRules();
                            foreach (Document doc in _docs_p)
                            {
                                GetOverridesForDocument(elementParameterFilter, doc, graphicSettings, filterElement);
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                    }
                }

            }
        }
        public static MaterialDesc TryFindOverrides(Document doc)
        {
            MaterialDesc result = null;

            List<ElementId> elementIds = new List<ElementId>();
            // Searches the current element id plus, at most, the first assembly that contains it.
            // For example, element 42 inside assembly 7 is matched against overrides stored for
            // either 42 or 7.
            elementIds.Add(DocumentStack.GetCurrentScene().CurrentElementId);
            bool _assemb_flag_a = false;
            foreach (KeyValuePair<ElementId, ICollection<ElementId>> kv in Assemblies)
            {
                foreach (ElementId l in kv.Value)
                {
                    if (l == DocumentStack.GetCurrentScene().CurrentElementId)
                    {
                        elementIds.Add(kv.Key);
                        _assemb_flag_a = true;
                        break;
                    }
                }
                if (_assemb_flag_a)
                {
                    break;
                }
            }
            {
                List<MaterialDesc> materialList = new List<MaterialDesc>();
                // The doc argument only selects which per-document map is searched, while the ids
                // always come from the current scene.
                if (MaterialOverrides.TryGetValue(doc, out Dictionary<MaterialDesc, ICollection<ElementId>> dictionary) && (dictionary.Count > 0))
                {
                    foreach (KeyValuePair<MaterialDesc, ICollection<ElementId>> kv2 in dictionary)
                    {
                        foreach (ElementId ll2 in kv2.Value)
                        {
                            foreach (ElementId elementId in elementIds)
                            {
                                if (elementId == ll2)
                                {
                                    materialList.Add(kv2.Key);
                                }
                            }
                        }
                    }
                }
                // One match is returned as is. Several matches, including the same material
                // matched through both the element and its assembly, are merged into one
                // MaterialDesc built from the list.
                if (materialList.Count == 1)
                {
                    return materialList[0];
                }
                else if (materialList.Count > 1)
                {
                    return new MaterialDesc(materialList);
                }
            }
            // With no element match, it falls back to the override of the scene's current
            // category, and to null when that category has none.
            return (ColorOverrides.MatCatOverrides.TryGetValue(DocumentStack.GetCurrentScene().CurrentCategoryId, out result) ? result : null);
        }

        private static void CreateAssembliesList()
        {
            // Reads assemblies from the current document only, so elements of linked documents
            // never get an assembly id added.
            List<AssemblyInstance> assemblyInstances = new List<AssemblyInstance>(new FilteredElementCollector(DocumentStack.GetCurrentDocument()).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>());

            Assemblies.Clear();

            foreach (AssemblyInstance assemblyInstance in assemblyInstances)
            {
                if (!Assemblies.ContainsKey(assemblyInstance.Id))
                {
                    Assemblies.Add(assemblyInstance.Id, assemblyInstance.GetMemberIds());
                }

            }

        }
        private static void GetOverridesForDocument(ElementParameterFilter elementParameterFilter, Document document, OverrideGraphicSettings graphicSettings, ParameterFilterElement filterElement)
        {
            // Creates the per-document map even when nothing ends up matching, so later lookups
            // find an entry.
            if (!MaterialOverrides.TryGetValue(document, out Dictionary<MaterialDesc, ICollection<ElementId>> dictionary))
            {
                dictionary = new Dictionary<MaterialDesc, ICollection<ElementId>>();
                MaterialOverrides.Add(document, dictionary);
            }
            ICollection<ElementId> filteredElementIds = RvFilter.GetFiltredElementIds(document, elementParameterFilter, filterElement);
            // && binds tighter than ||, so this passes when elements matched and either a fill
            // pattern with a valid fill color is set or the projection line color is valid.
            if (filteredElementIds.Count > 0 && (graphicSettings.ProjectionFillPatternId.IntegerValue != -1 && graphicSettings.ProjectionFillColor.IsValid || graphicSettings.ProjectionLineColor.IsValid))
            {
                MaterialDesc material = new MaterialDesc(graphicSettings, filterElement.Name);
                if (material.HasSurfaceColor || material.HasTransparency)
                {
                    dictionary.Add(material, filteredElementIds);
                }
            }
        }
    }
}
