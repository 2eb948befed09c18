/*
 * Applies a requested visual operation (hide, select, unhide or isolate in transparency) to
 * elements of the active Revit document that are described by vim.Switchback entities.
 * ApplyVisualOperation turns the entities into ElementIds through CollectElements. CollectElements
 * reads an entity path as level, category, family and type items, or uses a numeric authoring-tool
 * id when there is no path, and relies on GetFilteredElementCollection, FindLevel, FindCategory
 * and FindElementById for the lookups. Filters and filter elements named with the "Evvirel" prefix
 * are deleted in their own transaction, and then the operation runs in a second one. Isolate in
 * transparency adds a new "Evvirel" selection filter, which the next call deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using static ralveto.Utils;

namespace RevitToBeldelin.Application.Plugin
{
    internal static class SwitchbackHelper
    {
        /// <summary>
        /// Exact value that ApplyIsolateInTransparencyOperation checks for: with 100, the filtered
        /// elements are hidden instead of given a graphics override.
        /// </summary>
        private const int FullTransparent = 100;
        /// <summary>
        /// Passed as the surface transparency percentage, together with halftone, for
        /// IsolateInTransparencyHalf.
        /// </summary>
        private const int HalfTransparent = 50;

        /// <summary>
        /// The caller picks the result code; the message is logged and also returned as
        /// ErrorMessage.
        /// </summary>
        public static vim.Switchback.PlainResponse ErrorPlainResponse(vim.Switchback.Result result, string message)
        {
            DorviLin.SLog.Write(message);
            return new vim.Switchback.PlainResponse
            {
                Result = result,
                ErrorMessage = message
            };
        }

        /// <summary>
        /// Returns without touching the model when entities is null, when operation is None, or
        /// when the active view is not a View3D, so a plan view gets no filter cleanup and no
        /// transaction.
        /// </summary>
        public static void ApplyVisualOperation(UIApplication uiApplication, List<vim.Switchback.Entity> entities,
            vim.Switchback.VisualOperation operation)
        {
            using var sw = LogStopwatch.New($"ApplyVisualOperation '{operation}'");
            if (entities == null || operation == vim.Switchback.VisualOperation.None)
            {
                return;
            }

            var uiDocument = uiApplication.ActiveUIDocument;
            var document = uiDocument.Document;

            var view = document.ActiveView as View3D;
            if (view == null)
            {
                return;
            }

            // CollectElements is a lazy iterator, so ToList runs every lookup and writes its log
            // lines here, once, before the filters are removed; the same list then serves the
            // count and the operation.
            var activeViewElementIds = CollectElements(document, entities).ToList();
            amazon.lib.Log.Write($"{activeViewElementIds.Count()} elements collected");

            // The cleanup commits its own transaction, and it has to finish before trans starts
            // because a document allows only one open Transaction at a time.
            RemoveEvvirelFilters(view, document);

            using var trans = new Transaction(document,
                "ApplyVisualOperation: " + Enum.GetName(typeof(vim.Switchback.VisualOperation), operation));
            trans.Start();
            // Disable existing temporary isolate modes. Otherwise the Hide or Isolate operation will fail.
            var isTempViewMode = document.ActiveView?.IsTemporaryHideIsolateActive();
            // view came from casting ActiveView and is not null at this point, so the nullable
            // always has a value here.
            if (isTempViewMode.Value)
            {
                document.ActiveView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
            }

            // When nothing resolves, the selection is replaced by InvalidElementId alone, so the
            // old selection is dropped. Earlier Evvirel filters and temporary hides have already
            // been cleared, so an empty result leaves the view without the previous visual state.
            if (!activeViewElementIds.Any())
            {
                uiDocument.Selection.SetElementIds(new List<ElementId>{ElementId.InvalidElementId});
            }
            else
            {
                // Any value without a case gets no visual change, but the transaction is still
                // committed with the temporary mode disabled.
                switch (operation)
                {
                    case vim.Switchback.VisualOperation.Hide:
                        // Temporary hides made here are cleared by the DisableTemporaryViewMode
                        // step on the next call.
                        document.ActiveView?.HideElementsTemporary(activeViewElementIds);
                        break;
                    case vim.Switchback.VisualOperation.Select:
                        uiDocument.Selection.SetElementIds(activeViewElementIds);
                        break;
                    case vim.Switchback.VisualOperation.Unhide:
                        document.ActiveView?.UnhideElements(activeViewElementIds);
                        break;
                    case vim.Switchback.VisualOperation.IsolateInTransparency:
                        ApplyIsolateInTransparencyOperation(view, document, activeViewElementIds, FullTransparent);
                        break;
                    case vim.Switchback.VisualOperation.IsolateInTransparencyHalf:
                        ApplyIsolateInTransparencyOperation(view, document, activeViewElementIds, HalfTransparent);
                        break;
                }
            }

            trans.Commit();
        }

        /// <summary>
        /// Lazily yields ids, one entity at a time. Path item 0 is a level name or id, item 1 a
        /// category (see GetFilteredElementCollection), item 2 a family name and item 3 a type name
        /// or id. Example: ["Level 1","Walls","Basic Wall","Generic"] yields non-type,
        /// view-independent walls on Level 1 whose family is "Basic Wall" and whose type is
        /// "Generic". With no path, AuthoringToolId must parse as an int.
        /// </summary>
        private static IEnumerable<ElementId> CollectElements(Document document,
            List<vim.Switchback.Entity> entities)
        {
            foreach (var entity in entities)
            {
                var entityPath = entity.EntityPath;
                if (entityPath?.path != null && entityPath.path.Count > 0)
                {
                    var levelIdStr = entityPath.path[0];
                    ElementId levelId;
                    if (!entityPath.IsAuthoringToolIdPathItem(0))
                    {
                        var levelElementId = FindLevel(document, levelIdStr);
                        // An unknown level name does not skip the entity; the search goes on with
                        // id -1 in the level filter.
                        levelId = levelElementId ?? new ElementId(-1);
                    }
                    else
                    {
                        // An id in position 0 may name any element. A Level continues the path
                        // search, and any other element is yielded by itself.
                        var elem = FindElementById(document, levelIdStr, "level");
                        if (elem == null)
                        {
                            continue;
                        }

                        if (elem is Level)
                        {
                            levelId = elem.Id;
                        }
                        else
                        {
                            // A mismatch is only logged; the id from the path is the one used.
                            if (levelIdStr != entity.AuthoringToolId)
                            {
                                amazon.lib.Log.Write("element id from path(" + levelIdStr +
                                                     ") && from batId(" + entity.AuthoringToolId +
                                                     ") mismatch. Use from path");
                            }

                            // This can be a link instance id, because FindElementById falls back
                            // to linked documents.
                            yield return elem.Id;
                            continue;
                        }
                    }

                    string familyName = null;
                    string typeName = null;
                    var collector = GetFilteredElementCollection(document, entityPath, levelId);
                    if (entityPath.path.Count >= 3)
                    {
                        // Position 2 has to be a name; an id there is logged and familyName stays
                        // null.
                        if (entityPath.IsAuthoringToolIdPathItem(2))
                        {
                            amazon.lib.Log.Write("unexpected BatId for family. Expected familyName");
                        }
                        else
                        {
                            familyName = entityPath.path[2];
                        }
                    }

                    if (entityPath.path.Count >= 4)
                    {
                        typeName = entityPath.path[3];
                        // A type id is resolved to the type element's Name so that the comparison
                        // below works by name; if the id fails to resolve, the whole entity is
                        // skipped.
                        if (entityPath.IsAuthoringToolIdPathItem(3))
                        {
                            var typeElem = FindElementById(document, typeName, "type");
                            if (typeElem == null)
                            {
                                continue;
                            }

                            typeName = typeElem.Name;
                        }
                    }

                    if (collector == null)
                    {
                        continue;
                    }

                    // Keeps instances only, not ElementTypes, and leaves out view-specific
                    // elements.
                    var viewIndependentNonTypeCollector = collector
                        .WhereElementIsNotElementType()
                        .WhereElementIsViewIndependent();
                    if (viewIndependentNonTypeCollector.GetElementCount() == 0)
                    {
                        amazon.lib.Log.Write($"no element in collection (all: {collector.GetElementCount()})");
                    }

                    else if (!string.IsNullOrEmpty(familyName) || !string.IsNullOrEmpty(typeName))
                    {
                        var elemsIter = viewIndependentNonTypeCollector.GetElementIterator();
                        elemsIter.Reset();
                        var found = false;
                        while (elemsIter.MoveNext())
                        {
                            var elem = elemsIter.Current;
                            CommonUtils.GetElementFamilyAndType(document, elem, out string elemFamilyName,
                                out string elemTypeName);
                            if (elemFamilyName != familyName) continue;
                            if (typeName != null && elemTypeName != typeName) continue;

                            yield return elem.Id;
                            found = true;
                        }

                        if (!found)
                        {
                            amazon.lib.Log.Write("no elements found with familyName='" + familyName + "' and typeName=" +
                                                 typeName);
                        }
                    }
                    else
                    {
                        // With neither a family nor a type given, every id the collector holds is
                        // yielded.
                        var elemsIter = viewIndependentNonTypeCollector.GetElementIdIterator();
                        elemsIter.Reset();
                        while (elemsIter.MoveNext())
                        {
                            yield return elemsIter.Current;
                        }
                    }
                }
                else if (!int.TryParse(entity.AuthoringToolId, out var revitId))
                {
                    amazon.lib.Log.Write("neither path no batid");
                }
                else
                {
                    var elementId = new ElementId(revitId);
                    var existingElem = FindElementById(document, elementId, "element");
                    if (existingElem == null)
                    {
                        amazon.lib.Log.Write($"element with id: '{elementId}' not found in doc");
                        continue;
                    }

                    // The found element's id is returned, which is the link instance's id when
                    // FindElementById only found it inside a linked document.
                    yield return existingElem.Id;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty path and a level-only collector for a one-item path. Otherwise
        /// item 1 picks the categories, either from an element id or by matching a category name.
        /// </summary>
        private static FilteredElementCollector GetFilteredElementCollection(Document document,
            vim.EntityPath entityPath, ElementId levelId)
        {
            if (!entityPath.path.Any())
            {
                return null;
            }

            if (entityPath.path.Count == 1)
            {
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }

            var categoryName = entityPath.path[1];
            List<ElementId> categoryIds = null;
            if (entityPath.IsAuthoringToolIdPathItem(1))
            {
                var categoryElem = FindElementById(document, categoryName, "category");
                if (categoryElem != null)
                {
                    categoryIds = new List<ElementId>
                    {
                        categoryElem.Id
                    };
                }
            }
            else
            {
                categoryIds = FindCategory(document, categoryName);
            }

            // An unknown category widens the result to everything on the level instead of
            // returning nothing.
            if (categoryIds == null || categoryIds.Count == 0)
            {
                amazon.lib.Log.Write("category with name: '" + categoryName + "' not found in doc");
                return new FilteredElementCollector(document).WherePasses(new ElementLevelFilter(levelId));
            }

            FilteredElementCollector result = null;
            // Each pass builds a collector for one category and unions it with the previous
            // result, so two ids give doors and windows on the level, for example.
            foreach (var categoryId in categoryIds)
            {
                if (result == null)
                {
                    result = new FilteredElementCollector(document)
                        .OfCategoryId(categoryId)
                        .WherePasses(new ElementLevelFilter(levelId));
                }
                else
                {
                    result = new FilteredElementCollector(document)
                        .OfCategoryId(categoryId)
                        .WherePasses(new ElementLevelFilter(levelId))
                        .UnionWith(result);
                }
            }

            return result;
        }

        /// <summary>
        /// Filters are recognized only by the "Evvirel" name prefix, so any user filter with that
        /// prefix is removed too.
        /// </summary>
        private static void RemoveEvvirelFilters(View3D view, Document document)
        {
            try
            {
                // These are filters applied to this view.
                var filtersIds = view.GetFilters()
                    .Where(f => view.Document.GetElement(f).Name.StartsWith("Evvirel"))
                    .ToList();
                // These and the next query search the whole document for filter elements, not just
                // this view.
                var selectionFiltersIds = new FilteredElementCollector(view.Document)
                    .OfClass(typeof(ParameterFilterElement))
                    .ToElements()
                    .Where(f => f.Name.StartsWith("Evvirel")).Select(f => f.Id);
                var parameterFiltersIds = new FilteredElementCollector(view.Document)
                    .OfClass(typeof(SelectionFilterElement))
                    .ToElements()
                    .Where(f => f.Name.StartsWith("Evvirel")).Select(f => f.Id);

                var elementsIdsToDelete = selectionFiltersIds.Concat(parameterFiltersIds).ToList();
                // When there is nothing to remove, no transaction is opened.
                if (!filtersIds.Any() && !elementsIdsToDelete.Any())
                {
                    return;
                }

                using var removeFilterTrans = new Transaction(document, "Remove Evvirel Filters");
                removeFilterTrans.Start();
                foreach (var filterId in filtersIds)
                {
                    view.RemoveFilter(filterId);
                }

                if (elementsIdsToDelete.Any())
                {
                    view.Document.Delete(elementsIdsToDelete);
                }

                removeFilterTrans.Commit();
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("Exception occurred during removing evvirel filters {0}", e.ToString());
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction. Every view-independent element collected in the
        /// view is put into a filter, except the isolated ids, the hosts of isolated family
        /// instances and isolated link instances. Example: isolating a door keeps that door and its
        /// host wall, while the rest is hidden at 100 or shown halftone at 50% surface
        /// transparency.
        /// </summary>
        private static void ApplyIsolateInTransparencyOperation(View3D view, Document document,
            List<ElementId> isolatedIds, int transparency)
        {
            try
            {
                // The display style changes only when the view allows it; otherwise the current
                // style stays.
                if (view.CanModifyDisplayStyle())
                {
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }

                // The view id limits the collector to elements collected in this view.
                var hostElementIds = new FilteredElementCollector(document, view.Id).ToElements().OfType<FamilyInstance>()
                    .Where(e => isolatedIds.Contains(e.Id) && e.Host != null).Select(f => f.Host.Id).Distinct();

                var linkInstanceElementIds = new FilteredElementCollector(document, view.Id).ToElements().OfType<RevitLinkInstance>()
                    .Where(l => isolatedIds.Any(e => l.Id == e)).Select(l => l.Id);

                var elementsToExclude = isolatedIds.Concat(hostElementIds).Concat(linkInstanceElementIds).ToList();
                var selectionForHiding = new FilteredElementCollector(document, view.Id)
                    .Excluding(elementsToExclude)
                    .WhereElementIsViewIndependent().ToElementIds();

                // The name starts with "Evvirel" so RemoveEvvirelFilters deletes it on the next
                // call.
                var visibilityFilter = SelectionFilterElement.Create(document, "Evvirel Isolate In Transparency Hidden");
                visibilityFilter.SetElementIds(selectionForHiding);
                view.AddFilter(visibilityFilter.Id);
                // Only an exact 100 hides; any other value becomes a transparency and halftone
                // override.
                if (transparency == FullTransparent)
                {
                    view.SetFilterVisibility(visibilityFilter.Id, false);
                }
                else
                {
                    var icOverride = new OverrideGraphicSettings()
                        .SetSurfaceTransparency(transparency).SetHalftone(true);
                    view.SetFilterOverrides(visibilityFilter.Id, icOverride);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"Exception occurred in Filters during Apply Isolate in Transparency: {e}");
            }
        }

        /// <summary>
        /// Returns the first level whose Name matches exactly and case-sensitively, or null when
        /// there is none.
        /// </summary>
        private static ElementId FindLevel(Document document, string name)
        {
            return new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Levels)
                .FirstOrDefault(l => l.Name.Equals(name))?.Id;
        }

        /// <summary>
        /// Walks every BuiltInCategory value and collects all categories whose Name equals name, so
        /// more than one id can come back. Values for which GetCategory throws
        /// InvalidOperationException are skipped.
        /// </summary>
        private static List<ElementId> FindCategory(Document document, string name)
        {
            var elementIds = new List<ElementId>();
            foreach (BuiltInCategory value in Enum.GetValues(typeof(BuiltInCategory)))
            {
                try
                {
                    var category = Category.GetCategory(document, value);
                    if (category != null && category.Name == name)
                    {
                        elementIds.Add(category.Id);
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                }
            }

            return elementIds;
        }

        /// <summary>
        /// A non-numeric string is logged using logInfo and gives null.
        /// </summary>
        private static Element FindElementById(Document document, string idStr, string logInfo = "element")
        {
            if (int.TryParse(idStr, out var idInt))
            {
                return FindElementById(document, new ElementId(idInt), logInfo);
            }

            amazon.lib.Log.Write($"error parsing {logInfo} id: '{idStr}'");
            return null;
        }

        /// <summary>
        /// Searches the host document first, then each link instance's document. For a match inside
        /// a link, the RevitLinkInstance is returned, not the linked element. Links whose
        /// GetLinkDocument is null are passed over.
        /// </summary>
        private static Element FindElementById(Document document, ElementId elementId, string logInfo = "element")
        {
            var res = document.GetElement(elementId);
            if (res != null)
            {
                return res;
            }

            var linksIter =
                new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_RvtLinks)
                    .OfClass(typeof(RevitLinkInstance)).OfType<RevitLinkInstance>();
            foreach (var linkInstance in linksIter)
            {
                if (linkInstance.GetLinkDocument()?.GetElement(elementId) == null)
                {
                    continue;
                }

                return linkInstance;
            }

            amazon.lib.Log.Write($"{logInfo} with id: '{elementId}' not found in doc");
            return null;
        }
    }
}
