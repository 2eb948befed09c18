/*
 * Generic model for a list-style issue filter. It mirrors the provider's entries as ELEMENT
 * objects sorted by orderString, narrows them with a wildcard search box, and reports user actions
 * (single toggle, shift-range toggle, mode change, clear, header click) as events instead of
 * changing the selection itself. A controller handles those events, updates the data, then calls
 * RefreshSelection or RefreshMode back on this filter. Init must run first so the provider and
 * prefabs are set. A list view is attached by SetView and detached by ClearView; in between,
 * refreshes mark the view's list dirty, and the header always shows the selected count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using ui6;

namespace issue.filter
{
    public abstract class BaseListFilter<ELEMENT, SPECIFIC_DATA, VIEW> : IListFilter<SPECIFIC_DATA> where ELEMENT : BaseFilterElement<SPECIFIC_DATA, VIEW>, new()
                                                                                         where VIEW : BaseElementView<SPECIFIC_DATA>
    {
        /// <summary>
        /// Raised with the clicked element's id.
        /// </summary>
        public event Action<string> OnUserToggledSingleElement;
        /// <summary>
        /// Raised with the ids covered by a shift-click and the state to apply to all of them.
        /// </summary>
        public event Action<IEnumerable<string>, bool> OnUserToggledMultipleElements;
        public event Action OnUserClickedHeader;
        public event Action<IssueFilterMode> OnUserChangedFilterMode;
        public event Action OnUserRequestedClear;
        public IssueFilterRuleType RuleType { get; }
        public virtual bool IsAvailable => true;
        public bool IsShown => view != null;
        public IFilterHeader FilterHeader => filterHeader;
        
        private readonly IssueFilterSet availableFilterSet;

        protected List<ELEMENT> elements;
        protected ListFilterView view;
        private FilterHeader filterHeader;
        
        private IListFilterDataProvider<SPECIFIC_DATA> dataProvider;
        private FilterElementPrefabs elementPrefabs;
        
        /// <summary>
        /// Anchor for shift-click ranges: updated on every shift-click, but on a plain click only
        /// when OnUserToggledSingleElement has a subscriber.
        /// </summary>
        private ELEMENT lastClickedElement;
        /// <summary>
        /// Last search text. It is kept so that a view attached later by SetView starts with the
        /// same text.
        /// </summary>
        private string lastFilterInput; 

        private IssueFilterMode currentFilterMode;
        private ITumblerValueAccessor<IssueFilterMode> filterModeControl;
        
        protected BaseListFilter(IssueFilterRuleType ruleType, IssueFilterSet filterSet)
        {
            RuleType = ruleType;
            availableFilterSet = filterSet;
            lastFilterInput = string.Empty;
            filterHeader = new FilterHeader();
            elements = new List<ELEMENT>();
        }
        /// <summary>
        /// Assigning CurrentFilterMode raises OnUserChangedFilterMode only if the provider's mode
        /// differs from the field's default value, and only for listeners already subscribed at
        /// this point.
        /// </summary>
        public void Init(IListFilterDataProvider<SPECIFIC_DATA> provider, FilterElementPrefabs prefabs)
        {
            elementPrefabs = prefabs;
            dataProvider = provider;
            
            filterHeader.SetViewPrefab(prefabs.filterHeaderPrefab);
            filterHeader.OnSelectClicked += HandleFilterHeaderSelectClicked;
            filterHeader.OnClearClicked += HandleClearClicked;

            CurrentFilterMode = provider.filterMode;
            
            RefreshLocale();
        }
        public virtual void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            eventDispatcher.OnLanguageChanged += RefreshLocale;
        }
        
        /// <summary>
        /// Creates, initializes and stores an element and hooks its clicks. The lambdas capture
        /// this element, so each click reports this element's own id.
        /// </summary>
        private ELEMENT CreateElement(ListFilterData<SPECIFIC_DATA> data)
        {
            ELEMENT element = new ELEMENT();
            element.Init(elementPrefabs);
            element.RefreshFromData(data);
            
            elements.Add(element);
            
            element.Clicked += () =>
                               {
                                   if (OnUserToggledSingleElement != null)
                                   {
                                       OnUserToggledSingleElement(element.Data.id);
                                       lastClickedElement = element;
                                       LogUsageStat();
                                   }
                               };
            element.ShiftClicked += () =>
                                    {
                                        List<ELEMENT> affectedElements;
                                        bool newState;
                                        // ShiftToggle fills affectedElements and newState from the
                                        // anchor and the clicked element; the multi-toggle event
                                        // is raised only when at least one element is affected.
                                        UIHelper.ShiftToggle(elements, lastClickedElement, element, out affectedElements, out newState);

                                        if (affectedElements.Any() && OnUserToggledMultipleElements != null)
                                        {
                                            OnUserToggledMultipleElements(affectedElements.ConvertAll(x => x.Data.id), newState);
                                        }
    
                                        lastClickedElement = element;
                                        LogUsageStat();
                                    };
            return element;
        }
        
        #region Refreshing from data

        public abstract void LogUsageStat();

        /// <summary>
        /// Syncs elements with the provider by id. Matching elements are refreshed in place,
        /// elements left with isExist false are released and removed, new data entries get
        /// elements, and the list is resorted before the header count is updated.
        /// </summary>
        public void RefreshFromData()
        {
            var datas = new List<ListFilterData<SPECIFIC_DATA>>(dataProvider.GetDatas());
            List<int> newElements = UIHelper.CheckNewAndDeleted(elements, datas,
                                                                (element, data) => element.Data.id == data.id,
                                                                (element, data, index) => element.RefreshFromData(data));

            // The loop runs backwards so that RemoveAt does not shift indices that are still to be
            // visited.
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                ELEMENT element = elements[i];
                if (!element.isExist)
                {
                    element.Release();
                    elements.RemoveAt(i);
                }
            }

            // newElements holds indices into datas. CreateElement appends to the end, so the list
            // is unordered until the sort below.
            foreach (int index in newElements)
            {
                ListFilterData<SPECIFIC_DATA> data = datas[index];
                CreateElement(data);
            }
            
            // string.CompareTo is culture-sensitive, so the order follows the current culture's
            // string ordering.
            elements.Sort(CompareElements);
            
            HandlePostRefresh(dataProvider.GetSelectedCount());
        }
        /// <summary>
        /// Sets both isExist and the toggle from the provider's found ids, so an element is toggled
        /// on exactly when its id is in the set.
        /// </summary>
        public void RefreshSelection()
        {
            HashSet<string> foundSet = dataProvider.GetFoundIds();
            foreach (ELEMENT element in elements)
            {
                element.isExist = foundSet.Contains(element.Data.id);
                element.Toggle(element.isExist);
            }
            HandlePostRefresh(dataProvider.GetSelectedCount());
        }
        /// <summary>
        /// The list is marked dirty only when a view is attached; the header count is updated
        /// either way.
        /// </summary>
        public void HandlePostRefresh(int selectedCount)
        {
            if (view != null)
            {
                view.SetListDirty();
            }
            filterHeader.SetSelectedCount(selectedCount);
        }
        #endregion
        
        #region View handling
        public void Show(FilterEditViews views)
        {
            views.ShowListView(this);
        }
        /// <summary>
        /// Order matters. The header is toggled and the data refreshed before the view is activated
        /// with the elements and the saved search text, and view handlers are attached last.
        /// </summary>
        public void SetView(ListFilterView view)
        {
            this.view = view;
            RefreshHeaderState();            
            RefreshFromData();
            view.Activate(new ElementsHolderCustom<ELEMENT>(elements), lastFilterInput);
            ActivateExtraControlsInView();
            view.FilterValueChanged += HandleFilterValueChanged;
            view.FilterModeClicked += HandleFilterModeChanged;
            view.ClearClicked += HandleClearClicked;
        }

        protected virtual void ActivateExtraControlsInView()
        {
            TryActivateFilterModeControl();
        }

        /// <summary>
        /// Needs a view attached by SetView. It unhooks the same three handlers, then clears view
        /// so IsShown turns false before the header is refreshed.
        /// </summary>
        public void ClearView()
        {
            view.FilterValueChanged -= HandleFilterValueChanged;
            view.ClearClicked -= HandleClearClicked;
            view.FilterModeClicked -= HandleFilterModeChanged;
            view.Release();
            view = null;
            RefreshHeaderState();
            ReleaseExtraControlsInView();
        }

        protected virtual void ReleaseExtraControlsInView()
        {
            ReleaseFilterModeControl();
        }

        /// <summary>
        /// The mode switch is created only when the filter set allows more than one mode. With one
        /// mode, filterModeControl stays null and RefreshMode skips it; a current mode missing from
        /// the list gives IndexOf -1.
        /// </summary>
        private void TryActivateFilterModeControl()
        {
            List<IssueFilterMode> possibleModes = IssueFiltersHelper.GetPossibleModes(availableFilterSet);
            if (possibleModes.Count > 1)
            {
                var filterModeElements = possibleModes.ConvertAll(x => new Tumbler.RefreshData<IssueFilterMode>
                                                          { localizableCaption = IssueFiltersHelper.GetLocalizationKey(x), value = x });
                filterModeControl = view.ActivateTumblerFor(filterModeElements, possibleModes.IndexOf(currentFilterMode));
                filterModeControl.SelectedValueChanged += HandleFilterModeChanged;
            }
        }

        private void ReleaseFilterModeControl()
        {
            if (filterModeControl != null)
            {
                filterModeControl.SelectedValueChanged -= HandleFilterModeChanged;
                filterModeControl = null;
            }
        }
        private void RefreshHeaderState()
        {
            filterHeader.Toggle(IsShown);
        }
        private void RefreshLocale()
        {
            string localeKey = GetHeaderCaptionLocaleKey();
            filterHeader.SetCaption(localeKey.GetLocalizedString());
        }
        #endregion

        /// <summary>
        /// Pulls the mode from the provider. The null-conditional call covers filters with no mode
        /// switch and a detached view.
        /// </summary>
        public void RefreshMode()
        {
            CurrentFilterMode = dataProvider.filterMode;
            filterModeControl?.SetSelectedValue(CurrentFilterMode);
        }
        
        private int CompareElements(ELEMENT x, ELEMENT y)
        {
            return x.Data.orderString.CompareTo(y.Data.orderString);
        }

        /// <summary>
        /// Both the view's mode click and the switch's change go through the setter, so
        /// OnUserChangedFilterMode fires only on a real change.
        /// </summary>
        private void HandleFilterModeChanged(IssueFilterMode value)
        {
            CurrentFilterMode = value;
        }

        public IssueFilterMode CurrentFilterMode
        {
            get
            {
                return currentFilterMode;
            }
            // The event is raised only when the value differs, so setting the same mode twice
            // notifies once.
            private set 
            {
                if (currentFilterMode != value)
                {
                    currentFilterMode = value;
                    
                    if (OnUserChangedFilterMode != null)
                        OnUserChangedFilterMode(currentFilterMode);
                }
            }
        }
        
        private void HandleFilterValueChanged(string value)
        {
            lastFilterInput = value;
            RefreshByFilterString();
        }
        
        /// <summary>
        /// Empty text gives a null regex, which every element's PassFilter treats as a pass. The
        /// view is marked dirty only if some element's isFiltered flag flipped; view is used
        /// directly because this runs from the view's own event.
        /// </summary>
        private void RefreshByFilterString()
        {
            bool hasFilteredStateChanged = false;
            Regex wildcardRegex = null;
            if (!string.IsNullOrEmpty(lastFilterInput))
            {
                wildcardRegex = TypeHelper.WildcardToRegex(lastFilterInput, RegexOptions.IgnoreCase);
            }

            for (int i = elements.Count - 1; i >= 0; i--)
            {
                ELEMENT element = elements[i];
                bool isFiltered = element.isFiltered;
                element.isFiltered = !element.PassFilter(wildcardRegex);
                hasFilteredStateChanged |= element.isFiltered != isFiltered;
            }
            
            if (hasFilteredStateChanged)
            {
                view.SetListDirty();
            }
        }
        
        private void HandleFilterHeaderSelectClicked()
        {
            if (OnUserClickedHeader != null)
                OnUserClickedHeader();
        }
        private void HandleClearClicked()
        {
            if (OnUserRequestedClear != null)
                OnUserRequestedClear();
        }
        
        /// <summary>
        /// Subclasses may override this to use another caption key. RefreshLocale reads it in Init
        /// and on every language change.
        /// </summary>
        public virtual string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(RuleType);
        }
    }
}
