/*
 * Finds Revit elements across a host document and its loaded links, either from string ids or from
 * a view filter. SelectedToElements parses each id and takes the first document, host then links,
 * that contains it. GetFiltredElementIds uses the native ElementParameterFilter when the document
 * is the current document, and otherwise replays the filter element's rules by hand. Those rules
 * go through ApplyStringRuleToCollection and ApplyValueRuleToCollection. Both helpers resolve rule
 * parameters through the current document and compare worksets and system types by name, because
 * ids differ between documents. Both public methods log exceptions and return whatever they
 * collected up to that point.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitToBeldelin
{
  public static class RvFilter
  {
    /// <summary>
    /// Ids that do not parse as int are skipped, and a null or empty collection yields an empty
    /// list. For each id, the host document is searched before the links, so if "123" exists in
    /// both, the host element is returned and the link is not searched.
    /// </summary>
    public static List<Element> SelectedToElements(this ICollection<string> atids, Document doc)
    {
      List<Element> elements = new List<Element>();
      try
      {
        var docs = GetLinkedDocuments(doc);
        if (atids?.Count > 0)
        {
          foreach (var atid in atids)
          {
            int intValue;
            if (int.TryParse(atid, out intValue))
            {
              ElementId itemId = new ElementId(intValue);
              foreach (var currDoc in docs)
              {
                Element element = currDoc.GetElement(itemId);
                if (element != null)
                {
                  elements.Add(element);
                  break;
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write("Exception occurred in Filters during creating list of elements elements {0}", ex.ToString());
      }
      return elements;
    }

    // Get filtered elements
    public static List<ElementId> GetFiltredElementIds(Document doc, ElementParameterFilter filter, ParameterFilterElement pe)
    {
      List<ElementId> elementIds = new List<ElementId>();
      try
      {
        ICollection<ElementId> categoryIds = pe.GetCategories();
        if (categoryIds.Count > 0)
        {
          foreach (ElementId eleId in categoryIds)
          {
            var filetredElement = new FilteredElementCollector(doc)
                .OfCategoryId(eleId)
                .WhereElementIsNotElementType();

            // Documents are compared by PathName, and a match means the native filter can run. For
            // any other document, the rules of pe are replayed in order, and each rule's output
            // becomes the input of the next.
            if (DocumentStack.GetCurrentDocument().PathName == doc.PathName)
            {
              filetredElement.WherePasses(filter);
              elementIds.AddRange(filetredElement.ToElementIds());
            }
            else
            {
              var filteredElements = filetredElement.ToElements();
              var parameters = pe.GetRuleParameters();
              List<ParameterElement> FilterParameters = new List<ParameterElement>();

              foreach (var parameter in pe.GetRules())
              {
                if (parameter is FilterStringRule)
                {
                  filteredElements = ApplyStringRuleToCollection(filteredElements, parameter as FilterStringRule, new List<ElementId> { parameter.GetRuleParameter() });
                }
                else if (parameter is FilterValueRule)
                {
                  filteredElements = ApplyValueRuleToCollection(filteredElements, parameter as FilterValueRule, new List<ElementId> { parameter.GetRuleParameter() });
                }
              }

              foreach (var element in filteredElements)
              {
                elementIds.Add(element.Id);
              }
            }
          }
        }
        else
        {
          // Without categories, the replay for other documents applies string rules only; value
          // rules are not evaluated in this branch.
          var filetredElement = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();

          if (DocumentStack.GetCurrentDocument().PathName == doc.PathName)
          {
            filetredElement.WherePasses(filter);
            elementIds.AddRange(filetredElement.ToElementIds());
          }
          else
          {
            var filteredElements = filetredElement.ToElements();
            var parameters = pe.GetRuleParameters();
            List<ParameterElement> FilterParameters = new List<ParameterElement>();

            foreach (var parameter in pe.GetRules())
            {
              if (parameter is FilterStringRule)
              {
                filteredElements = ApplyStringRuleToCollection(filteredElements, parameter as FilterStringRule, new List<ElementId> { parameter.GetRuleParameter() });
              }
            }

            foreach (var element in filteredElements)
            {
              elementIds.Add(element.Id);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write("Exception occurred in GetFiltredElementIds {0}", ex.ToString());
      }

      return elementIds;
    }

    /// <summary>
    /// Returns the host first, followed by the document of each link instance in collector order.
    /// Links whose document is not loaded are left out because GetLinkDocument returns null for
    /// them.
    /// </summary>
    private static List<Document> GetLinkedDocuments(Document document)
    {
      var collector = new FilteredElementCollector(document);
      collector.OfCategory(BuiltInCategory.OST_RvtLinks);
      var docs = new List<Document>();
      docs.Add(document);
      foreach (var elm in collector)
      {
        if (elm is RevitLinkInstance link)
        {
          var doc1 = link.GetLinkDocument();
          if (doc1 != null)
          {
            docs.Add(doc1);
          }
        }
      }

      return docs;
    }
    /// <summary>
    /// Keeps an element only if at least one rule parameter is found on it and every found value
    /// passes the evaluator. Ids whose parameter is absent on the element are ignored, and an
    /// element with none of them is dropped because ele stays null.
    /// </summary>
    private static IList<Element> ApplyStringRuleToCollection(IEnumerable<Element> elements, FilterStringRule stringRule, IList<ElementId> elementIds)
    {
      IList<Element> foundElements = new List<Element>();
      // Get the evaluator
      var stringEvaluator = stringRule.GetEvaluator();
      foreach (var linkedElement in elements)
      {
        Element ele = null;
        foreach (var id in elementIds)
        {
          IList<Parameter> parameters = new List<Parameter>();
          // An id that resolves to an element in the current document is matched by that element's
          // name on the linked element. Any other id is cast to a BuiltInParameter.
          var catElement = DocumentStack.GetCurrentDocument().GetElement(id);
          string value = string.Empty;
          if (catElement == null)
          {
            var builtInParameter = linkedElement.get_Parameter((BuiltInParameter)id.IntegerValue);
            if (builtInParameter != null) parameters.Add(builtInParameter);
          }
          else
          {
            parameters = linkedElement.GetParameters(catElement.Name);
          }

          if (parameters != null && parameters.Count > 0)
          {
            ele = linkedElement;

            // Get the value to be checked
            value = parameters[0].AsString();
            // When AsString gives null, fallbacks apply. For an ElementId parameter, the
            // referenced element's name in the element's own document is used. For "Family Name"
            // or "Type Name", the same built-in parameter is read from the element's type.
            if (value == null && parameters[0].StorageType == StorageType.ElementId)
            {
              ElementId intId1 = (parameters[0] as Parameter).AsElementId();
              if (linkedElement.Document.GetElement(intId1) != null)
              {
                value = linkedElement.Document.GetElement(intId1).Name;
              }
            }
            else if (value == null && parameters[0].Definition.Name == "Family Name")
            {
              var father = linkedElement.Document.GetElement(linkedElement.GetTypeId());
              if (father != null)
              {
                var p = father.get_Parameter((BuiltInParameter)id.IntegerValue);
                if (p != null) value = p.AsString();
              }
            }
            else if (value == null && parameters[0].Definition.Name == "Type Name")
            {
              var father = linkedElement.Document.GetElement(linkedElement.GetTypeId());
              if (father != null)
              {
                var p = father.get_Parameter((BuiltInParameter)id.IntegerValue);
                if (p != null) value = p.AsString();
              }
            }

            // Evaluate the value
            if (value == null || !stringEvaluator.Evaluate(value, stringRule.RuleString, false))
            {
              ele = null;
              break;
            }
          }
        }
        if (ele != null) foundElements.Add(ele);
      }
      return foundElements;
    }

    /// <summary>
    /// Handles integer and ElementId rules by reading the rule parameter the same way as the string
    /// rules. It then appends every element that the rule's own ElementPasses accepts, evaluated in
    /// that element's document.
    /// </summary>
    private static IList<Element> ApplyValueRuleToCollection(IList<Element> elements, FilterValueRule valueRule, IList<ElementId> elementIds)
    {
      IList<Element> foundElements = new List<Element>();

      if (valueRule is FilterIntegerRule)
      {
        var intValueRule = valueRule as FilterIntegerRule;

        var intEvaluator = intValueRule.GetEvaluator() as FilterNumericRuleEvaluator;

        foreach (var linkedElement in elements)
        {
          IList<Parameter> parameters = new List<Parameter>();
          foreach (var id in elementIds)
          {
            var catElement = DocumentStack.GetCurrentDocument().GetElement(id);
            if (catElement == null)
            {
              var builtInParameter = linkedElement.get_Parameter((BuiltInParameter)id.IntegerValue);
              if (builtInParameter != null) parameters.Add(builtInParameter);
            }
            else
            {
              parameters = linkedElement.GetParameters(catElement.Name);
            }
            if (parameters != null && parameters.Count > 0)
            {
              // Only Integer-storage parameters are compared. A Workset value is first translated
              // to the host workset of the same name. For example, link workset 5 named "Walls"
              // becomes host workset 8 if the host's "Walls" has id 8.
              if (parameters[0].StorageType == StorageType.Integer)
              {
                int value = parameters[0].AsInteger();
                if (parameters[0].Definition.Name == "Workset")
                {
                  value = GetMappedWorkset(linkedElement, value);
                }
                if (intEvaluator.Evaluate(value, intValueRule.RuleValue))
                {
                  foundElements.Add(linkedElement);
                }
              }
            }
          }
        }
      }
      if (valueRule is FilterElementIdRule)
      {
        var idValueRule = valueRule as FilterElementIdRule;
        var idEvaluator = idValueRule.GetEvaluator() as FilterNumericRuleEvaluator;
        foreach (var linkedElement in elements)
        {
          IList<Parameter> parameters = new List<Parameter>();
          foreach (var id in elementIds)
          {
            var catElement = DocumentStack.GetCurrentDocument().GetElement(id);
            if (catElement == null)
            {
              var builtInParameter = linkedElement.get_Parameter((BuiltInParameter)id.IntegerValue);
              if (builtInParameter != null) parameters.Add(builtInParameter);
            }
            else
            {
              parameters = linkedElement.GetParameters(catElement.Name);
            }
            if (parameters != null && parameters.Count > 0)
            {
              var ElementId = parameters[0].AsElementId();

              // The system type id in a linked element points into the link. It is therefore
              // compared by name with the host element that the rule's value names, and a numeric
              // match would not work here.
              if (parameters[0].Definition.Name == "System Type" && linkedElement.Document != DocumentStack.GetCurrentDocument())
              {
                var e = linkedElement.Document.GetElement(ElementId);
                var newValue = DocumentStack.GetCurrentDocument().GetElement(new Autodesk.Revit.DB.ElementId(idValueRule.RuleValue.IntegerValue));
                if (e != null && newValue != null && e.Name == newValue.Name) foundElements.Add(linkedElement);
              }
              else if (idEvaluator.Evaluate(ElementId.IntegerValue, idValueRule.RuleValue.IntegerValue))
              {
                foundElements.Add(linkedElement);
              }
            }
          }
        }
      }

      foreach (var linkedElement in elements)
      {
        if (valueRule.ElementPasses(linkedElement))
        {
          foundElements.Add(linkedElement);
        }
      }

      return foundElements;
    }

    /// <summary>
    /// Returns the id of the host user workset that has the same name as the element's workset. The
    /// input id is returned unchanged for host elements, an invalid id, an unknown workset or a
    /// name with no match.
    /// </summary>
    private static int GetMappedWorkset(Element element, int worksetId)
    {
      if (element.Document != DocumentStack.GetCurrentDocument())
      {
        var worksetTable = element.Document.GetWorksetTable();
        var wsetId = new WorksetId(worksetId);
        if (WorksetId.InvalidWorksetId != wsetId)
        {
          var wLinked = worksetTable.GetWorkset(wsetId);
          if (wLinked != null)
          {
            var newWorksetColl = new FilteredWorksetCollector(DocumentStack.GetCurrentDocument());
            // workset of linked model is workset of host document
            newWorksetColl.OfKind(WorksetKind.UserWorkset);
            var mappedWorkset = newWorksetColl.FirstOrDefault(ws => ws.Name == wLinked.Name);
            if (mappedWorkset != null)
              return mappedWorkset.Id.IntegerValue;
          }
        }
      }
      return worksetId;
    }
  }
}
