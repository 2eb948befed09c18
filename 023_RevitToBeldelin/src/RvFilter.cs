/*
 * Turns element id strings into elements found in a document or its loaded links, and re-evaluates
 * the rules of a ParameterFilterElement in code against a collector's elements. ApplyFilter2020
 * unpacks the filter as a single ElementParameterFilter or a logical filter of them. It runs each
 * through ApplyElementParameterFilter, which applies the rules in turn through the string and
 * value rule helpers, and merges the resulting ids into the caller's set. A rule's parameter is
 * found on each element as a built-in parameter, or by name when the rule's parameter id resolves
 * to an element in DocumentStack's current document. Workset and System Type values of linked
 * elements are matched to the current document by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using amazon.lib;

namespace RevitToBeldelin
{
    public static class RvFilter
    {
        /// <summary>
        /// found element must be placed in the document or in one of its linked documents
        /// </summary>
        /// <param name="atids"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static List<Element> SelectedToElements(ICollection<string> atids, Document doc)
        {
            // Ids that do not parse as integers are skipped, and a null or empty collection gives
            // an empty list.
            var selectedElements = new List<Element>();
            try
            {
                // The host document comes first, so an id present in both the host and a link
                // resolves to the host element.
                var linkedDocs = GetLinkedDocuments(doc);

                if (atids != null && atids.Count > 0)
                {
                    foreach (var atid in atids)
                    {
                        int id;
                        if (int.TryParse(atid, out  id))
                        {
                            var elementId = new ElementId(id);
                            foreach (var linkedDoc in linkedDocs)
                            {
                                var result = linkedDoc.GetElement(elementId);
                                if (result != null)
                                {
                                    selectedElements.Add(result);
                                    // Only the first document holding the id contributes, so each
                                    // parsed id adds at most one element.
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Elements found before the exception stay in the returned list.
                Log.Write("Exception occurred in Filters during creating list of elements elements {0}", e.ToString());
            }
            return selectedElements;
        }

        /// <summary>
        /// Adds to earlyFoundElements the elements that match the rules of the parameter filter
        /// </summary>
        /// <param name="earlyFoundElements">ids of elements found earlier</param>
        /// <param name="parameterFilter">PF</param>
        /// <param name="filteredElementCollector">Collected Elements</param>
        /// <returns>earlyFoundElements together with elements found by parameterFilter conditions</returns>
        public static ISet<ElementId> ApplyFilter2020(ISet<ElementId> earlyFoundElements, ParameterFilterElement parameterFilter, FilteredElementCollector filteredElementCollector)
        {
            ISet<ElementId> filteredElementIds = new HashSet<ElementId>();
            // The as-casts pick the branch; a filter that is neither kind adds no ids, and
            // earlyFoundElements comes back unchanged.
            var elementParameterFilter = parameterFilter.GetElementFilter() as ElementParameterFilter;
            var elementLogicFilter = parameterFilter.GetElementFilter() as ElementLogicalFilter;
            var elementOfAndLogicFilters = parameterFilter.GetElementFilter();

            IList<Element> parameterFilteredElements = null;

            if (elementParameterFilter != null)
            {
                parameterFilteredElements = ApplyElementParameterFilter(filteredElementCollector, elementParameterFilter);
                foreach (var element in parameterFilteredElements)
                    filteredElementIds.Add(element.Id);
            }
            else if (elementLogicFilter != null)
            {
                // For a LogicalAndFilter the first parameter child seeds the set and later ones
                // intersect it; for other logical filters the results are unioned. With children
                // giving {1,2,3} and {2,3,4}, And yields {2,3} and Or yields {1,2,3,4}. Children
                // that are not ElementParameterFilter, nested logical filters included, are
                // ignored.
                int i = 0;
                foreach (var z in elementLogicFilter.GetFilters())
                {
                    elementParameterFilter = z as ElementParameterFilter;
                    if (elementParameterFilter != null)
                    {
                        parameterFilteredElements = ApplyElementParameterFilter(filteredElementCollector, elementParameterFilter);
                        if (elementLogicFilter is LogicalAndFilter && i > 0)

                            filteredElementIds = MakeLogicOperationAnd(parameterFilteredElements, filteredElementIds);
                        else
                            foreach (var element in parameterFilteredElements)
                                filteredElementIds.Add(element.Id);

                        i++;
                    }
                    // i counts only parameter filter children, so a skipped child is never taken
                    // as the first child.
                }
            }

            // The caller's set is mutated in place and also returned.
            foreach (var id in filteredElementIds)
            {
                earlyFoundElements.Add(id);

            }

            return earlyFoundElements;
        }


        /// <summary>
        /// Keeps the ids of foundElements that are already in filteredElementIds, giving the
        /// intersection as a new set.
        /// </summary>
        private static ISet<ElementId> MakeLogicOperationAnd(IEnumerable<Element> foundElements, ICollection<ElementId> filteredElementIds)
        {
            ISet<ElementId> outputElementIds = new HashSet<ElementId>();
            foreach (var element in foundElements)
            {
                if (filteredElementIds.Contains(element.Id))
                {
                    outputElementIds.Add(element.Id);
                }
            }
            return outputElementIds;
        }

        /// <summary>
        /// Method gets the document and its loaded linked documents
        /// </summary>
        /// <param name="document">document</param>
        /// <returns>List<Document> - the document followed by its linked documents</returns>
        private static List<Document> GetLinkedDocuments(Document document)
        {
            // Links whose document is not loaded return null from GetLinkDocument and are left
            // out.
            var links = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_RvtLinks);
            var linkDocs = new List<Document> {document};
            foreach (var link in links)
            {
                var rvtlink = link as RevitLinkInstance;
                if (rvtlink != null)
                {
                    var linkDoc = rvtlink.GetLinkDocument();
                    if (linkDoc != null)
                    {
                        linkDocs.Add(linkDoc);
                    }
                }
            }
            return linkDocs;
        }

        private static IList<Element> ApplyElementParameterFilter(FilteredElementCollector filteredElementCollector, ElementParameterFilter elementParameterFilter)
        {
            // Stays empty when the filter has no rules; a rule of neither kind leaves the previous
            // result in place.
            IList<Element> filteredElements = new List<Element>();
            IList<ElementId> parameterIdList = new List<ElementId>();

            // The collector is materialised once; each rule then narrows the elements.
            var elementsForFilter = filteredElementCollector.ToElements();
            foreach (var param in elementParameterFilter.GetRules())
            {
                // Each rule is checked against its own parameter only, and its result is passed
                // on to the next rule. The last rule's result is returned.
                parameterIdList = new List<ElementId> { param.GetRuleParameter() };
                if (param is FilterStringRule)
                    elementsForFilter = filteredElements = ApplyStringRuleToCollection(elementsForFilter, param as FilterStringRule, parameterIdList);
                else if (param is FilterValueRule)
                    elementsForFilter = filteredElements = ApplyValueRuleToCollection(elementsForFilter, param as FilterValueRule, parameterIdList);
            }
            return filteredElements;
        }

        private static IList<Element> ApplyStringRuleToCollection(IEnumerable<Element> elements,
            FilterStringRule stringRule, IList<ElementId> elementIds)
        {
            IList<Element> filteredElements = new List<Element>();
            var evaluator = stringRule.GetEvaluator();

            foreach (var element in elements)
            {
                // elem is set only when the element has the rule's parameter, so an element
                // without it is dropped.
                Element elem = null;
                foreach (var elementId in elementIds)
                {
                    IList<Parameter> parameters = new List<Parameter>();
                    // If the rule's parameter id names an element in the current document, the
                    // parameter is looked up by that element's name. Otherwise the id is taken as
                    // a BuiltInParameter value.
                    var elementForPFId = DocumentStack.GetCurrentDocument().GetElement(elementId);
                    if (elementForPFId == null)
                    {
                        var builtInParameter = element.get_Parameter((BuiltInParameter)elementId.IntegerValue);
                        if (builtInParameter != null) parameters.Add(builtInParameter);
                    }
                    else
                    {
                        // Several parameters may share the name; only the first is checked below.
                        parameters = element.GetParameters(elementForPFId.Name);
                    }

                    if (parameters != null && parameters.Count > 0)
                    {
                        elem = element;
                        string paramString = parameters[0].AsString();
                        // ElementId-valued parameters are compared by the name of the referenced
                        // element, resolved in the element's own document, so a linked element
                        // matches by name.
                        if (paramString == null && parameters[0].StorageType == StorageType.ElementId)
                        {
                            if (element.Document.GetElement(parameters[0].AsElementId()) != null)
                                paramString = element.Document.GetElement(parameters[0].AsElementId()).Name;
                        }
                        else if (paramString == null && parameters[0].Definition.Name == "Family Name")
                        {
                            var elem1 = element.Document.GetElement(element.GetTypeId());
                            if (elem1 != null)
                            {
                                var parameter = elem1.get_Parameter((BuiltInParameter)elementId.IntegerValue);
                                if (parameter != null)
                                {
                                    paramString = parameter.AsString();
                                }
                            }
                        }
                        else if (paramString == null && parameters[0].Definition.Name == "Type Name")
                        {
                            var elem1 = element.Document.GetElement(element.GetTypeId());
                            if (elem1 != null)
                            {
                                var parameter = elem1.get_Parameter((BuiltInParameter)elementId.IntegerValue);
                                if (parameter != null)
                                {
                                    paramString = parameter.AsString();
                                }
                            }
                        }

                        // The false argument makes the comparison case-insensitive, and a value
                        // still null after the fallbacks fails the rule.
                        if (paramString == null || !evaluator.Evaluate(paramString, stringRule.RuleString, false))
                        {
                            elem = null;
                            break;
                        }
                    }
                }
                if (elem != null)
                    filteredElements.Add(elem);
            }
            return filteredElements;
        }

        private static IList<Element> ApplyValueRuleToCollection(IList<Element> elements,
            FilterValueRule valueRule, IList<ElementId> elementIds)
        {
            IList<Element> filteredElements = new List<Element>();
            // Integer rules are checked only against parameters stored as integers; other storage
            // types never match here.
            if (valueRule is FilterIntegerRule)
            {
                var integerRule = valueRule as FilterIntegerRule;
                var evaluator = (integerRule as FilterNumericValueRule).GetEvaluator();
                foreach (var element in elements)
                {
                    foreach (var elementId in elementIds)
                    {
                        IList<Parameter> parameters = new List<Parameter>();
                        var elementForPFId = DocumentStack.GetCurrentDocument().GetElement(elementId);
                        if (elementForPFId == null)
                        {
                            var builtInParameter = element.get_Parameter((BuiltInParameter)elementId.IntegerValue);
                            if (builtInParameter != null) parameters.Add(builtInParameter);
                        }
                        else
                        {
                            parameters = element.GetParameters(elementForPFId.Name);
                        }
                        if (parameters != null && parameters.Count > 0 && parameters[0].StorageType == StorageType.Integer)
                        {
                            var value = parameters[0].AsInteger();
                            // Workset ids in a linked document are first mapped to the host's
                            // workset of the same name before comparing.
                            if (parameters[0].Definition.Name == "Workset")
                            {
                                value = GetMappedWorkset(element, value);
                            }
                            if (evaluator.Evaluate(value, integerRule.RuleValue))
                            {
                                filteredElements.Add(element);
                            }
                        }
                    }
                }
            }
            if (valueRule is FilterElementIdRule)
            {
                var idrule = valueRule as FilterElementIdRule;
                var evaluator = (idrule as FilterNumericValueRule).GetEvaluator();
                foreach (var element in elements)
                {
                    foreach (var elementId in elementIds)
                    {
                        IList<Parameter> parameters = new List<Parameter>();
                        var elementForPFId = DocumentStack.GetCurrentDocument().GetElement(elementId);
                        if (elementForPFId == null)
                        {
                            var builtInParameter = element.get_Parameter((BuiltInParameter)elementId.IntegerValue);
                            if (builtInParameter != null) parameters.Add(builtInParameter);
                        }
                        else
                        {
                            parameters = element.GetParameters(elementForPFId.Name);
                        }
                    
                        if (parameters != null && parameters.Count > 0)
                        {
                            var value = parameters[0].AsElementId();

                            // For linked elements, System Type matches when the referenced type in
                            // the link and the rule's target element in the current document share
                            // a name. This branch does not use the rule's evaluator.
                            if (parameters[0].Definition.Name == "System Type" && element.Document != DocumentStack.GetCurrentDocument())
                            {
                                var elementName = element.Document.GetElement(value);
                                var elementDoc = DocumentStack.GetCurrentDocument().GetElement(new ElementId(idrule.RuleValue.IntegerValue));
                                if (elementName != null && elementDoc != null && elementName.Name == elementDoc.Name)
                                {
                                    filteredElements.Add(element);
                                }
                            }
                            else
                            {
                                // Otherwise the raw integer values of the two ids are compared
                                // with the rule's evaluator.
                                if (evaluator.Evaluate(value.IntegerValue, idrule.RuleValue.IntegerValue))
                                {
                                    filteredElements.Add(element);
                                }
                            }

                        }
                    }
                }
            }

            // Elements passing the rule's own ElementPasses check are appended as well, so the
            // result joins both checks and can list an element twice.
            foreach (var element in elements)
            {
                if (valueRule.ElementPasses(element))
                    filteredElements.Add(element);
            }

            return filteredElements;
        }

        /// <summary>
        /// Maps a workset id of a linked element to the id of the current document's user workset
        /// with the same name. For example, link workset 5 named "Walls" with host "Walls" at 12
        /// returns 12. Host elements, invalid ids, missing worksets and unmatched names return the
        /// input unchanged.
        /// </summary>
        private static int GetMappedWorkset(Element element, int worksetId)
        {
            var addingDoc = DocumentStack.GetCurrentDocument();
            if (element.Document != addingDoc)
            {
                var linkedWorksetTable = element.Document.GetWorksetTable();
                var linkedWorksetId = new WorksetId(worksetId);
                if (WorksetId.InvalidWorksetId != linkedWorksetId)
                {
                    var linkedWorkset = linkedWorksetTable.GetWorkset(linkedWorksetId);
                    if (linkedWorkset != null)
                    {
                        var worksets = new FilteredWorksetCollector(DocumentStack.GetCurrentDocument()).OfKind(WorksetKind.UserWorkset);
                        var matchingWorkSet = worksets.FirstOrDefault(ws => ws.Name == linkedWorkset.Name);
                        if (matchingWorkSet != null)
                        {
                            return matchingWorkSet.Id.IntegerValue;
                        }
                    }
                }
            }
            return worksetId;
        }
    }
}
