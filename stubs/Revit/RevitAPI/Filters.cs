// Stand-in for Revit's API (RevitAPI.dll): element collectors, element filters and filter rules, evaluated for real
// on the document's elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        public void Dispose() { }
        private IEnumerable<Element> _items;
        private readonly Document _doc;
        public FilteredElementCollector(Document doc) { _doc = doc; _items = doc.Elements.ToList(); }
        /// <summary>
        /// Visibility in this stub means only that an element is view-independent or owned by this
        /// view and is not in the view's Hidden set. Revit also applies category visibility, view
        /// filters, crop and phase, so this stub can return elements that Revit would leave out.
        /// </summary>
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            _doc = doc;
            var view = doc.GetElement(viewId) as View;
            _items = doc.Elements.Where(e => !(e is View) && !(e is ElementType) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
                                             && (view == null || !view.Hidden.Contains(e.Id))).ToList();
        }
        /// <summary>
        /// Ids with no element are dropped silently, and an empty collection gives an empty
        /// collector. Revit instead throws ArgumentException when the input id set is empty.
        /// </summary>
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids) { _doc = doc; _items = ids.Select(doc.GetElement).Where(e => e != null).ToList(); }
        private FilteredElementCollector Where(Func<Element, bool> f) { _items = _items.Where(f).ToList(); return this; }
        /// <summary>
        /// This stub accepts any type and also matches subclasses through IsInstanceOfType. Revit
        /// throws ArgumentException for some types that it does not support in OfClass.
        /// </summary>
        public FilteredElementCollector OfClass(Type t) => Where(e => t.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory c) => Where(e => e.Category != null && e.Category.Id.IntegerValue == (int)c);
        public FilteredElementCollector OfCategoryId(ElementId id) => Where(e => e.Category != null && e.Category.Id == id);
        public FilteredElementCollector WherePasses(ElementFilter f) => Where(f.PassesFilter);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId == ElementId.InvalidElementId);
        public FilteredElementCollector OwnedByView(ElementId viewId) => Where(e => e.OwnerViewId == viewId);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Where(e => !ids.Contains(e.Id));
        public FilteredElementCollector UnionWith(FilteredElementCollector o) { _items = _items.Union(o._items).ToList(); return this; }
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public int GetElementCount() => _items.Count();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(_items.ToList());
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(_items.Select(e => e.Id).ToList());
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly List<Element> _l; private int _i = -1;
        public FilteredElementIterator(List<Element> l) { _l = l; }
        public Element Current => _l[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _l.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly List<ElementId> _l; private int _i = -1;
        public FilteredElementIdIterator(List<ElementId> l) { _l = l; }
        public ElementId Current => _l[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _l.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public abstract class ElementFilter : APIObject
    {
        public abstract bool PassesFilter(Element e);
        public bool PassesFilter(Document doc, ElementId id) => PassesFilter(doc.GetElement(id));
    }
    public abstract class ElementQuickFilter : ElementFilter { }
    public abstract class ElementSlowFilter : ElementFilter { }

    public class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly int _cat;
        public ElementCategoryFilter(BuiltInCategory c) { _cat = (int)c; }
        public ElementCategoryFilter(ElementId c) { _cat = c.IntegerValue; }
        public override bool PassesFilter(Element e) => e.Category != null && e.Category.Id.IntegerValue == _cat;
    }

    public class ElementLevelFilter : ElementSlowFilter
    {
        private readonly ElementId _level;
        public ElementLevelFilter(ElementId level) { _level = level; }
        public override bool PassesFilter(Element e) => e.LevelId == _level;
    }

    public class ElementParameterFilter : ElementSlowFilter
    {
        private readonly IList<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules; }
        public IList<FilterRule> GetRules() => _rules;
        public override bool PassesFilter(Element e) => _rules.All(r => r.ElementPasses(e));
    }

    public abstract class ElementLogicalFilter : ElementFilter
    {
        protected readonly IList<ElementFilter> Filters;
        protected ElementLogicalFilter(IList<ElementFilter> f) { Filters = f; }
        public IList<ElementFilter> GetFilters() => Filters;
    }
    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(IList<ElementFilter> f) : base(f) { }
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : base(new List<ElementFilter> { a, b }) { }
        public override bool PassesFilter(Element e) => Filters.All(f => f.PassesFilter(e));
    }
    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> f) : base(f) { }
        public override bool PassesFilter(Element e) => Filters.Any(f => f.PassesFilter(e));
    }

    public abstract class FilterableValueProvider : APIObject
    {
        public abstract Parameter GetParameter(Element e);
    }
    public class ParameterValueProvider : FilterableValueProvider
    {
        public ElementId Parameter { get; }
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public override Parameter GetParameter(Element e) => e.Parameters.FirstOrDefault(p => p.Id == Parameter);
    }

    public abstract class FilterRule : APIObject
    {
        public abstract bool ElementPasses(Element e);
        public virtual ElementId GetRuleParameter() => ElementId.InvalidElementId;
    }
    public abstract class FilterValueRule : FilterRule
    {
        protected readonly FilterableValueProvider Provider;
        protected FilterValueRule(FilterableValueProvider p) { Provider = p; }
        public override ElementId GetRuleParameter() => (Provider as ParameterValueProvider)?.Parameter ?? ElementId.InvalidElementId;
    }

    public abstract class FilterNumericRuleEvaluator : APIObject
    {
        public abstract bool Evaluate(int a, int b);
        public abstract bool Evaluate(double a, double b, double eps);
    }
    public class FilterNumericEquals : FilterNumericRuleEvaluator
    {
        public override bool Evaluate(int a, int b) => a == b;
        public override bool Evaluate(double a, double b, double eps) => Math.Abs(a - b) <= eps;
    }
    public class FilterNumericGreater : FilterNumericRuleEvaluator
    {
        public override bool Evaluate(int a, int b) => a > b;
        public override bool Evaluate(double a, double b, double eps) => a > b + eps;
    }
    public class FilterNumericLess : FilterNumericRuleEvaluator
    {
        public override bool Evaluate(int a, int b) => a < b;
        public override bool Evaluate(double a, double b, double eps) => a < b - eps;
    }

    public abstract class FilterStringRuleEvaluator : APIObject
    {
        public abstract bool Evaluate(string a, string b, bool caseSensitive);
    }
    public class FilterStringEquals : FilterStringRuleEvaluator
    {
        public override bool Evaluate(string a, string b, bool cs) => string.Equals(a, b, cs ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }
    public class FilterStringContains : FilterStringRuleEvaluator
    {
        public override bool Evaluate(string a, string b, bool cs) => a != null && b != null && (cs ? a.Contains(b) : a.ToLowerInvariant().Contains(b.ToLowerInvariant()));
    }
    public class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        public override bool Evaluate(string a, string b, bool cs) => a != null && b != null && a.StartsWith(b, cs ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public abstract class FilterNumericValueRule : FilterValueRule
    {
        protected readonly FilterNumericRuleEvaluator Evaluator;
        protected FilterNumericValueRule(FilterableValueProvider p, FilterNumericRuleEvaluator ev) : base(p) { Evaluator = ev; }
        public FilterNumericRuleEvaluator GetEvaluator() => Evaluator;
    }

    public class FilterIntegerRule : FilterNumericValueRule
    {
        public int RuleValue { get; }
        public FilterIntegerRule(FilterableValueProvider p, FilterNumericRuleEvaluator ev, int value) : base(p, ev) { RuleValue = value; }
        public override bool ElementPasses(Element e) { var p = Provider.GetParameter(e); return p != null && Evaluator.Evaluate(p.AsInteger(), RuleValue); }
    }

    public class FilterDoubleRule : FilterNumericValueRule
    {
        public double RuleValue { get; }
        public double Epsilon { get; }
        public FilterDoubleRule(FilterableValueProvider p, FilterNumericRuleEvaluator ev, double value, double eps) : base(p, ev) { RuleValue = value; Epsilon = eps; }
        public override bool ElementPasses(Element e) { var p = Provider.GetParameter(e); return p != null && Evaluator.Evaluate(p.AsDouble(), RuleValue, Epsilon); }
    }

    public class FilterElementIdRule : FilterNumericValueRule
    {
        public ElementId RuleValue { get; }
        public FilterElementIdRule(FilterableValueProvider p, FilterNumericRuleEvaluator ev, ElementId value) : base(p, ev) { RuleValue = value; }
        public override bool ElementPasses(Element e) { var p = Provider.GetParameter(e); return p != null && Evaluator.Evaluate(p.AsElementId().IntegerValue, RuleValue.IntegerValue); }
    }

    public class FilterStringRule : FilterValueRule
    {
        private readonly FilterStringRuleEvaluator _ev;
        public string RuleString { get; }
        public bool CaseSensitive { get; }
        public FilterStringRule(FilterableValueProvider p, FilterStringRuleEvaluator ev, string value, bool caseSensitive) : base(p) { _ev = ev; RuleString = value; CaseSensitive = caseSensitive; }
        public FilterStringRuleEvaluator GetEvaluator() => _ev;
        public override bool ElementPasses(Element e) { var p = Provider.GetParameter(e); return p != null && _ev.Evaluate(p.AsString() ?? p.AsValueString(), RuleString, CaseSensitive); }
    }

    public class FilterElement : Element { }

    /// <summary>A view filter: the categories it applies to and its parameter rules.</summary>
    public class ParameterFilterElement : FilterElement
    {
        public List<ElementId> Categories { get; } = new List<ElementId>();
        public List<FilterRule> Rules { get; } = new List<FilterRule>();
        public ICollection<ElementId> GetCategories() => Categories;
        public IList<FilterRule> GetRules() => Rules;
        public IList<ElementId> GetRuleParameters() => Rules.Select(r => r.GetRuleParameter()).ToList();
        public ElementFilter GetElementFilter() => Rules.Count == 0 ? null : new LogicalAndFilter(new List<ElementFilter> { new ElementParameterFilter(Rules) });
        /// <summary>
        /// No check of the name is made here, so two filters can share a name. Revit's Create
        /// throws when the name is already in use, and it also rejects categories that cannot be
        /// filtered.
        /// </summary>
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> categories)
        {
            var f = doc.AddElement(new ParameterFilterElement { Name = name });
            f.Categories.AddRange(categories);
            return f;
        }
    }

    public class SelectionFilterElement : FilterElement
    {
        private readonly List<ElementId> _ids = new List<ElementId>();
        /// <summary>
        /// Duplicate names are accepted here. Revit requires the name of a selection filter to be
        /// unique and throws otherwise.
        /// </summary>
        public static SelectionFilterElement Create(Document doc, string name) => doc.AddElement(new SelectionFilterElement { Name = name });
        public void SetElementIds(ICollection<ElementId> ids) { _ids.Clear(); _ids.AddRange(ids); }
        public ICollection<ElementId> GetElementIds() => _ids;
    }
}
