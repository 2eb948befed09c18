using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ui6;
using UnityEngine;


namespace ui.groups_list
{
    public class GroupsListGeneric<PRESENTER> : IToggleConsumer
        where PRESENTER : class, IToggleablePresenterInGroup
    {
        private readonly IListBuilder listBuilder;

        private UpDownArrowsConsumer arrowsConsumer;
        private IComparer<string> groupsComparer;
        private IComparer<string> orderInGroupComparer;
        readonly List<PresenterWrapper<PRESENTER>> wrappers = new List<PresenterWrapper<PRESENTER>>();



        private readonly Func<IDelimeterInGroup> delimeterBuilder;
        private readonly Dictionary<string, Group> id2group = new Dictionary<string, Group>();


        public GroupsListGeneric(
            IListBuilder listBuilder,
            Func<IDelimeterInGroup> delimeterBuilder = null,
            IComparer<string> groupsComparer = null,
            IComparer<string> orderInGroupComparer = null,
            bool moveSelectorOnEnter = false
        )
        {
            this.listBuilder = listBuilder;
            this.delimeterBuilder = delimeterBuilder;
            this.groupsComparer = groupsComparer == null ? Comparer<string>.Default : groupsComparer;
            this.orderInGroupComparer = orderInGroupComparer == null ? Comparer<string>.Default : orderInGroupComparer;

            this.moveSelectorOnEnter = moveSelectorOnEnter;

            listBuilder.LinkList(new ElementsHolderCustom<PresenterWrapper<PRESENTER>>(wrappers));

            InitHotkeys();

            this.RefreshOrderOrGroups(true, true);
        }

        public void FocusOnFirstVisibleElem(float time = 0, bool forceFocusOnTop = true, bool tryExecuteThisFrame = true, bool centerOnElement = false)
        {
            int? i;
            PresenterWrapper<PRESENTER> presenter = this.FindConsecutiveVisibleElement(0, true, out i);
            if (presenter != null)
            {
                this.listBuilder.FocusOnElem(presenter, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
            }
        }

        public void FocusOnElem(PRESENTER elem, float time, bool forceFocusOnTop = false, bool tryExecuteThisFrame = true, bool centerOnElement = false)
        {
            PresenterWrapper<PRESENTER> wrapper = this.FindWrapper(elem);
            if (wrapper != null)
            {
                this.listBuilder.FocusOnElem(wrapper, time, forceFocusOnTop, tryExecuteThisFrame, centerOnElement);
            }
        }

        bool multiToggleEnabled = true;

        public void ToggleMultiOpertaions(bool enabled)
        {
            if (this.multiToggleEnabled != enabled)
            {
                this.multiToggleEnabled = enabled;
                this.ClearAllPassiveSelected();
            }
        }

        public void SetGroup(string groupid, Group group, bool refreshOrder = false, bool refreshDelimeters = false)
        {
            this.id2group[groupid] = group;
            this.RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }

        public void RemoveGroup(string groupid, bool refreshOrder, bool refreshDelimeters)
        {
            this.id2group.Remove(groupid);
            this.RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }

        public void RemoveAllGroups(bool refreshOrder, bool refreshDelimeters)
        {
            this.id2group.Clear();
            this.RefreshOrderOrGroups(refreshOrder, refreshDelimeters);
        }

        public void FullRefresh(IEnumerable<PRESENTER> presentersData, bool instantRefresh = true)
        {
            this.wrappers.RemoveAll((PresenterWrapper<PRESENTER> w) =>
            {
                this.RemoveItemData(w.commonPart);
                return true;
            });

            this.AddRange(presentersData);

            if (instantRefresh)
            {
                this.ReOrder();
            }
        }

        public void SelectFirstPresenterPassive()
        {
            this.ClearAllPassiveSelected();
            int? i2;
            PresenterWrapper<PRESENTER> presenter = this.FindConsecutiveVisibleElement(0, true, out i2);
            if (presenter != null)
            {
                presenter.SelectIfPresenter(true);
            }
            this.lastPassiveSelected = presenter;
        }


        public void SelectSpecificPresenterPassive(PRESENTER presenter, bool byClick = false)
        {
            this.ClearAllPassiveSelected();
            foreach (PresenterWrapper<PRESENTER> wrapper in this.wrappers)
            {
                if (wrapper.presenter == presenter)
                {
                    presenter.Select(true);
                    this.lastPassiveSelected = wrapper;
                    if (byClick)
                    {
                        this.lastToggled = wrapper;
                        return;
                    }
                    break;
                }
            }
        }

        public void DeselectSpecificPresenterPassive(PRESENTER presenter)
        {
            if (presenter.IsSelected)
            {
                int totalSelected = 0;
                foreach (PresenterWrapper<PRESENTER> wrapper in this.wrappers)
                {
                    if (wrapper.presenter == presenter)
                    {
                        presenter.Select(false);
                    }
                    if (wrapper.presenter?.IsSelected==true)
                    {
                        totalSelected++;
                    }
                }
                if (totalSelected==0)
                {
                    //when all presenters were deselected
                    this.lastPassiveSelected = null;
                }
            }

        }


        public void Add(PRESENTER presenter, bool instantRefresh = false)
        {
            this.AddItem(presenter);

            if (instantRefresh)
            {
                this.ReOrder();
            }

        }

        public void AddRange(IEnumerable<PRESENTER> presentersData, bool instantRefresh = true)
        {
            this.AddRange(presentersData);

            if (instantRefresh)
            {
                this.ReOrder();
            }
        }

        public void Remove(IEnumerable<ICommonPresenterInGroup> presentersData, bool instantRefresh = true)
        {
            HashSet<ICommonPresenterInGroup> presenterR2view = new HashSet<ICommonPresenterInGroup>(presentersData);
            wrappers.RemoveAll((PresenterWrapper<PRESENTER> w) =>
            {
                if (presenterR2view.Contains(w.commonPart))
                {
                    this.RemoveItemData(w.commonPart);
                    return true;
                }
                return false;
            });


            if (instantRefresh)
            {
                ReOrder();
            }
        }


        private PresenterWrapper<PRESENTER> FindWrapper(PRESENTER presenter)
        {
            if (presenter == null)
            {
                return null;
            }
            else
            {
                int index = wrappers.FindIndex((PresenterWrapper<PRESENTER> w) => { return w.presenter == presenter; });
                if (index >= 0)
                {
                    return wrappers[index];
                }
                return null;
            }
        }

        private void AddRange(IEnumerable<PRESENTER> dataList)
        {
            foreach (PRESENTER presenter in dataList)
            {
                AddItem(presenter);
            }
        }

        private void AddItem(PRESENTER presenterR)
        {
            Group group = this.GetItemGroup(presenterR);
            wrappers.Add(CreateWrapper(presenterR, group));
        }

        public void ReOrder()
        {
            this.RefreshOrderOrGroups(true, true);
        }

        public void RefreshDelimeters()
        {
            this.RefreshOrderOrGroups(false, true);
        }


        public void RefreshOrderOrGroups(bool order, bool delimeters)
        {
            if (order)
            {
                this.RefreshGroupsOnPresenters();
                this.Sort();
            }
            if (order || delimeters)
            {
                this.RefreshDelimetersVisibility();
            }
            listBuilder.SetDirty();
        }


        PresenterWrapper<PRESENTER> lastPassiveSelected;
        PresenterWrapper<PRESENTER> lastToggled;


        PresenterWrapper<PRESENTER> _shiftBaseElement;
        PresenterWrapper<PRESENTER> shiftBaseElement
        {
            get
            {
                if (_shiftBaseElement != null && _shiftBaseElement.isFiltered)
                {
                    return null;
                }
                else
                {
                    return _shiftBaseElement;
                }
            }

            set
            {
                _shiftBaseElement = value;
            }
        }


        public event Action<List<ToggleDataStruct<PRESENTER>>> OnItemsSelectedByEnter;
        public event Action<List<ToggleDataStruct<PRESENTER>>, PRESENTER> OnItemsSelectedByEnterWithFirstItem;
        bool moveSelectorOnEnter;

        public List<ToggleDataStruct<PRESENTER>> Presenter_OnClick(PRESENTER presenter, out PRESENTER firstClickedElement)
        {
            this.ClearAllPassiveSelected();
            List<ToggleDataStruct<PRESENTER>> result = new List<ToggleDataStruct<PRESENTER>>();
            var wrapper = this.FindWrapper(presenter);
            if (wrapper != null)
            {
                if (multiToggleEnabled && InputHelper.IsAnyShiftPressed)
                {
                    List<PRESENTER> presentersToggleChange;
                    bool togleValue;
                    PRESENTER firstItemInShift = this.lastToggled?.presenter;
                    UIHelper.ShiftToggle(wrappers.Select(w=>w.presenter).Where(r => r != null && !r.isFiltered).ToList(), firstItemInShift, presenter, out presentersToggleChange, out togleValue);
                    foreach (PRESENTER presenterToChange in presentersToggleChange)
                    {
                        result.Add(new ToggleDataStruct<PRESENTER>(presenterToChange, togleValue));
                    }
                    firstClickedElement = firstItemInShift;
                }
                else
                {
                    result = new List<ToggleDataStruct<PRESENTER>>() { new ToggleDataStruct<PRESENTER>(presenter, !presenter.IsToggled) };
                    firstClickedElement = presenter;

                }
                this.lastPassiveSelected = lastToggled = wrapper;
            }
            else
            {
                firstClickedElement = default;
            }

            return result;


        }

        public List<ToggleDataStruct<PRESENTER>> Presenter_OnClick(PRESENTER presenter)
        {
            return Presenter_OnClick(presenter, out _);
        }

        #region METHODS
        private void InitHotkeys()
        {
            arrowsConsumer = new UpDownArrowsConsumer();
            arrowsConsumer.HandleArrow += HandleVerticalArrow;


            triggers = new List<TriggerData>()
            {
                new TriggerData(
                    "Enter",
                    HandleEnter,
                    new HotKeyConfig( KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
                ),

                new TriggerData(
                    "Ctrl-A",
                    this.PassiveSelectAll,
                    () => this.multiToggleEnabled,
                    new HotKeyConfig( KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)
                    ),

            };

            this.triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(this.KeyPageUpDownHandler));


            this.triggers.Add(new TriggerData(
                "Key Home",
            this.KeyHomeHandler,
                new HotKeyConfig(KeyCode.Home, HotkeyOptions.FullMatch_Blocker_NotLetter)
            ));

            this.triggers.Add(new TriggerData(
                "Key End",
                this.KeyEndHandler,
                new HotKeyConfig(KeyCode.End, HotkeyOptions.FullMatch_Blocker_NotLetter)
            ));


        }

        void KeyPageUpDownHandler(bool down) => this.listBuilder.SwitchPage(down);
        void KeyHomeHandler() => this.listBuilder.ScrollToTop();
        void KeyEndHandler() => this.listBuilder.ScrollToBottom();

        private void HandleVerticalArrow(bool down, IReusableData inputData)
        {
            int? nextInd;
            PresenterWrapper<PRESENTER> next = GetNext(down, out nextInd);
            if (next == null)
            {
                if (down)
                {
                    next = this.FindConsecutiveVisibleElement(0, true, out nextInd);
                }
                else
                {
                    next = this.FindConsecutiveVisibleElement(this.wrappers.Count - 1, false, out nextInd);
                }
            }

            if (next != null)
            {
                this.ClearAllPassiveSelected();
                this.listBuilder.FocusOnElem(next, 0, forceFocusOnTop: false, true, false);

                if (multiToggleEnabled && inputData.AnyShiftPressed())
                {
                    if (shiftBaseElement == null)
                    {
                        shiftBaseElement = this.lastPassiveSelected;
                    }
                    if (shiftBaseElement == null)
                    {
                        shiftBaseElement = next;
                    }

                    if (shiftBaseElement != null)
                    {
                        int shiftBaseElementInd = this.wrappers.FindIndex(p => p == shiftBaseElement);
                        int enterElementInd = this.wrappers.FindIndex(p => p == next);
                        if (shiftBaseElementInd >= 0 && enterElementInd >= 0)
                        {
                            int minClick = Mathf.Min(shiftBaseElementInd, enterElementInd);
                            int maxClick = Mathf.Max(shiftBaseElementInd, enterElementInd);
                            for (int i = minClick; i <= maxClick; i++)
                            {
                                this.wrappers[i].SelectIfPresenter(true);
                            }
                        }
                    }
                }
                else
                {
                    shiftBaseElement = null;
                    next.SelectIfPresenter(true);
                }

                this.lastPassiveSelected = next;
            }
        }

        PresenterWrapper<PRESENTER> FindConsecutiveVisibleElement(int index, bool down, out int? nextIndex)
        {
            nextIndex = null;
            if (wrappers.Count == 0)
            {
                return null;
            }
            else
            {
                int startInd = ListUtil.FindConsecutiveItemIndex(wrappers, index, down, w => w.presenter != null && !w.presenter.isFiltered);
                if (startInd >= 0)
                {
                    nextIndex = startInd;
                    return wrappers[startInd];
                }
            }

            nextIndex = null;
            return null;
        }

        private void HandleEnter()
        {
            List<PresenterWrapper<PRESENTER>> selectedWrappers = wrappers.Where(r => r.presenter != null && !r.isFiltered && r.presenter.IsSelected).ToList();

            if (selectedWrappers.Any())
            {
                bool toggle = true;

                if (selectedWrappers.TrueForAll(p => p.presenter.IsToggled))
                {
                    toggle = false;
                }

                var toggledItemsData = new List<ToggleDataStruct<PRESENTER>>();
                foreach (var selectedItem in selectedWrappers)
                {
                    toggledItemsData.Add(new ToggleDataStruct<PRESENTER>(selectedItem.presenter, toggle));
                }

                if (this.moveSelectorOnEnter)
                {
                    this.PassiveSelectNext();
                }
                else
                {
                    this.ClearAllPassiveSelected();
                }


                if (toggledItemsData.Any())
                {
                    lastToggled = this.shiftBaseElement ?? selectedWrappers.First();
                    this.OnItemsSelectedByEnter?.Invoke(toggledItemsData);
                    this.OnItemsSelectedByEnterWithFirstItem?.Invoke(toggledItemsData, lastToggled.presenter);
                }
            }

        }

        private void PassiveSelectAll()
        {
            if (this.multiToggleEnabled)
            {
                foreach (var wrapper in wrappers)
                {
                    wrapper.SelectIfPresenter(true);
                }
            }
        }

        public void ClearAllPassiveSelected()
        {
            foreach (var wrapper in wrappers)
            {
                wrapper.SelectIfPresenter(false);
            }
        }

        PresenterWrapper<PRESENTER> GetNext(bool down, out int? nextIndex)
        {
            int currentIndex = wrappers.FindIndex(w => w == this.lastPassiveSelected);
            PresenterWrapper<PRESENTER> nextElement = null;

            nextIndex = null;
            if (currentIndex >= 0)
            {
                int? indexConsecutive = ListUtil.GetConsecutiveIndex(wrappers, currentIndex, down);
                if (indexConsecutive != null)
                {
                    nextElement = FindConsecutiveVisibleElement(indexConsecutive.Value, down, out nextIndex);
                }

                if (nextElement == null)
                {
                    nextElement = FindConsecutiveVisibleElement(currentIndex, !down, out nextIndex);
                }
            }
            return nextElement;
        }

        public void PassiveSelectNext()
        {
            int? nextInd = null;
            PresenterWrapper<PRESENTER> next = GetNext(true, out nextInd);
            if (next != null)
            {
                this.ClearAllPassiveSelected();
                this.listBuilder.FocusOnElem(next, 0, forceFocusOnTop: false, true, false);


                next.SelectIfPresenter(true);
                this.lastPassiveSelected = next;
            }

        }


        #endregion


        #region GROUPS;



        private Group GetDefaultGroup()
        {
            return new Group("", null);
        }

        private Group GetItemGroup(PRESENTER presenter)
        {
            Group gr;
            if (id2group.TryGetValue(presenter.groupId, out gr))
            {
                return gr;
            }
            else
            {
                return this.GetDefaultGroup();
            }
        }

        #endregion

        #region WRAPPERS;

        PresenterWrapper<PRESENTER> CreateWrapper(DelimeterData delimeterData, Group group)
        {
            PresenterWrapper<PRESENTER> wrapper = new PresenterWrapper<PRESENTER>(delimeterData, group);
            this.listBuilder.SetDirty();
            return wrapper;
        }

        PresenterWrapper<PRESENTER> CreateWrapper(PRESENTER presenter, Group group)
        {
            PresenterWrapper<PRESENTER> wrapper = new PresenterWrapper<PRESENTER>(presenter, group);
            this.listBuilder.SetDirty();
            return wrapper;
        }

        private bool RemoveUnusedDelimeters(PresenterWrapper<PRESENTER> wrapper)
        {
            if (wrapper.delimeterData != null && !wrapper.delimeterData.used)
            {
                RemoveItemData(wrapper.commonPart);
                return true;
            }
            return false;
        }

        private void RemoveItemData(ICommonPresenterInGroup presenter)
        {
            if (presenter == this.lastPassiveSelected?.commonPart)
            {
                this.lastPassiveSelected = null;
            }
            if (presenter == this.lastToggled?.commonPart)
            {
                this.lastToggled = null;
            }
            if (presenter == shiftBaseElement?.commonPart)
            {
                shiftBaseElement = null;
            }


            //presenter will be later returned to pull
            presenter.Release();
            listBuilder.SetDirty();
        }

        #endregion

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        void LogErrorInUnityEditor(string str)
        {
#if UNITY_EDITOR
            UnityEngine.Debug.LogError(str);
#endif
        }


        #region SORT and FILTER
        private void RefreshGroupsOnPresenters()
        {
            foreach (PresenterWrapper<PRESENTER> wrapper in wrappers)
            {
                if (wrapper.presenter != null)
                {

                    Group gr = this.GetItemGroup(wrapper.presenter);
                    wrapper.RefreshGroup(gr);
                }
            }

        }

        private void RefreshDelimetersVisibility()
        {


            this.wrappers.ForEach(d =>
            {
                if (d.delimeterData != null)
                {
                    d.delimeterData.used = false;
                }
            });

            PRESENTER lastPresenter = null;
            for (int i = wrappers.Count - 1; i >= 0; i--)
            {
                PRESENTER item = wrappers[i].presenter;

                //if presenter is null - its delimeter
                if (item != null && !item.isFiltered)
                {
                    if (lastPresenter != null && !lastPresenter.isFiltered && !IsSameGroup(item, lastPresenter))
                    {
                        var gr = this.GetItemGroup(lastPresenter);
                        this.GetDelimeterAndUseAt(i + 1, gr);
                    }

                    lastPresenter = item;
                }

            }

            if (lastPresenter != null && !lastPresenter.isFiltered)
            {
                var gr = this.GetItemGroup(lastPresenter);
                if (gr.visibleCaption != null)
                {
                    GetDelimeterAndUseAt(0, gr);
                }
            }

            wrappers.RemoveAll(RemoveUnusedDelimeters);
        }

        private void GetDelimeterAndUseAt(int i, Group group)
        {
            //три варианта:
            //1) в данной позиции уже есть разделитель, неиспользованный
            DelimeterData delim = null;
            var wrapper = wrappers[i];
            if (wrapper.delimeterData != null && !wrapper.delimeterData.used)
            {
                delim = wrapper.delimeterData;
            }

            //2) последний неиспользованный разделитель в списке
            if (delim == null)
            {
                var lastUnused = wrappers.FindLast(p => p.delimeterData != null && !p.delimeterData.used);
                if (lastUnused != null)
                {
                    delim = lastUnused.delimeterData;
                }
            }

            //3) мы создадим новый разделитель
            if (delim == null)
            {
                IDelimeterInGroup delimeter = this.ConstuctDelimeter();
                if (delimeter != null)
                {

                    delim = new DelimeterData(delimeter, false);
                    wrappers.Insert(i, CreateWrapper(delim, group));
                }
            }


            if (delim != null)
            {
                delim.item.Refresh(group);
                delim.used = true;

                int indexInWrappers = wrappers.FindIndex(w => w.delimeterData == delim);
                if (indexInWrappers >= 0)
                {
                    if (indexInWrappers != i)
                    {
                        //если разделитель находился в другом месте, переместим разделитель

                        var wrapperCurrent = wrappers[indexInWrappers];
                        wrappers.RemoveAt(indexInWrappers);
                        int newIndInWrappers = (indexInWrappers < i) ? i - 1 : i;
                        wrappers.Insert(newIndInWrappers, wrapperCurrent);
                    }

                }
                else
                {
                    LogErrorInUnityEditor("delimeter in delimeters list but not in presenters");
                }

            }
        }

        private IDelimeterInGroup ConstuctDelimeter()
        {
            if (delimeterBuilder != null)
            {
                return delimeterBuilder();
            }
            else
            {
                LogErrorInUnityEditor("delimeter builder required");
                return null;
            }
        }

        private bool IsSameGroup(PRESENTER a, PRESENTER b)
        {
            return a.groupId == b.groupId;
        }

        private void Sort()
        {
            wrappers.Sort(WrappersComparer);
            this.listBuilder.SetDirty();
        }

        int WrappersComparer(PresenterWrapper<PRESENTER> x, PresenterWrapper<PRESENTER> y)
        {
            int grRes = this.groupsComparer.Compare(x.groupOrder, y.groupOrder);
            if (grRes != 0)
            {
                return grRes;
            }
            //else equal groups
            else
            {
                string xname = x.commonPart.orderInGroup;
                string yname = y.commonPart.orderInGroup;

                //both non null
                if (xname != null && yname != null)
                {
                    return this.orderInGroupComparer.Compare(xname, yname);
                }
                else
                {
                    //if both null - return 0
                    if (xname == null && yname == null)
                    {
                        return 0;
                    }
                    //left null
                    else if (xname == null)
                    {
                        return -1;
                    }
                    //right null
                    else
                    {
                        return 1;
                    }
                }
            }
        }

        #endregion

        #region IToggleConsumer

        public bool IsActive
        {
            get
            {
                return this._isActive;
            }
            set
            {
                this._isActive = value;
                this.listBuilder.IsActive = value;
            }
        }

        bool IToggleConsumer.IsActive
        {
            get
            {
                return this.IsActive;
            }
        }

        bool _isActive;
        List<TriggerData> triggers;

        void IConsumer.Consume(IReusableData inputData)
        {
            this.arrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("GroupsList");
            this.arrowsConsumer.Fill(log);
            TriggerData.Fill(log, triggers, true);
        }

        #endregion
    }


    #region WRAPPER

    class DelimeterData
    {
        public DelimeterData(IDelimeterInGroup item, bool used)
        {
            this.item = item;
            this.used = used;
        }

        public IDelimeterInGroup item;

        public bool used;
    }

    class PresenterWrapper<PRESENTER> : IDrawableCustomHeight, IFilterable
        where PRESENTER : class, IDrawableCustomHeight, ICommonPresenterInGroup, ISelectable
    {
        const string GROUP_DELIMETER_ORDER = "0";
        const string GROUP_ITEM_ORDER = "1";




        public string groupOrder { get; private set; }
        public PRESENTER presenter { get; private set; }
        public DelimeterData delimeterData { get; private set; }
        public ICommonPresenterInGroup commonPart { get; private set; }


        public PresenterWrapper(PRESENTER presenter, Group group)
            : this(presenter, null, group)
        {
        }

        public PresenterWrapper(DelimeterData delimeterData, Group group)
            : this(null, delimeterData, group)
        {

        }

        private PresenterWrapper(PRESENTER presenter, DelimeterData delimeterData, Group group)
        {
            this.delimeterData = delimeterData;
            this.presenter = presenter;
            if (presenter != null)
            {
                this.commonPart = presenter;
            }
            else if (delimeterData != null)
            {
                this.commonPart = delimeterData.item;
            }

            RefreshGroup(group);

        }

        public bool IsViewExist
        {
            get
            {
                return commonPart.IsViewExist;
            }
        }

        public void RefreshGroup(Group group)
        {
            if (this.presenter != null)
            {
                this.groupOrder = group.order + GROUP_ITEM_ORDER;
            }
            else if (this.delimeterData != null)
            {
                this.groupOrder = group.order + GROUP_DELIMETER_ORDER;
            }
        }

        public void SelectIfPresenter(bool select)
        {
            if (presenter != null)
            {
                presenter.Select(select);
            }

        }

        #region DELEGATE
        public bool isFiltered
        {
            get
            {
                return commonPart.isFiltered;
            }
            set
            {
                commonPart.isFiltered = value;
            }
        }

        public float height
        {
            get
            {
                return commonPart.height;
            }
        }

        public void Create(Transform parent)
        {
            commonPart.Create(parent);
        }


        public void Release()
        {
            commonPart.Release();
        }

        public void SetPosition(float x, float y)
        {
            commonPart.SetPosition(x, y);
        }

        #endregion
    }

    #endregion


}
