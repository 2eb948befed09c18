/*
 * Lets the user pick watchers from a list of users. Refresh sorts the users, builds a toggleable
 * presenter for each and pre-toggles those whose Email appears among the watchers; toggled users
 * get an order key that sorts them first. A text filter hides presenters that fail it and shows a
 * no-matches label when all are hidden. Clicks, Enter selections, Clear and Select All change
 * toggle state, and Done reports the data of each toggled presenter through the callback stored by
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using static ObjectPoolExtensions;
using UnityEngine;
using aux;
using input2;
using input2.tools;
using ui;
using ui.common;
using ui.groups_list;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditWatchers : MonoBehaviour, iEditInfo, IToggleVisibilty, IToggleConsumer, IRefreshableBy<GUIMarkerEditWatchers.RefreshData>, IClearable
    {
        [SerializeField]
        private iGUIElement container;

        [SerializeField]
        private ui6.CustomHeightListBuilderIGUI listBuilder;

        [SerializeField]
        private ToggleStrokeButtonSelectable userPrefab;
        [SerializeField]
        private DelimeterView delimeterPrefab;

        [SerializeField]
        private Element selectAllButton;
        [SerializeField]
        private Element clearButton;
        [SerializeField]
        private Element doneButton;
        
        [SerializeField]
        private SimpleFilterViewImpl objectsFilterView;

        [SerializeField]
        private iGUILabel noMatchesFoundLabel;

        /// <summary>
        /// Every user shares this single group, so ordering within the list comes from orderInGroup
        /// alone.
        /// </summary>
        private const string GROUP_ID = "_";
        
        /// <summary>
        /// Prefixes that sort toggled users first; for example, a toggled "alpha" gives "1alpha"
        /// and an untoggled "beta" gives "2beta".
        /// </summary>
        private const string ORDER_TOGGLED_IN_GROUP = "1", ORDER_NOT_TOGGLED_IN_GROUP = "2";

        /// <summary>
        /// Its request is connected to objectsFilterView in Start; HandleFilterChanged asks it
        /// which presenters pass.
        /// </summary>
        private FilterImpl<UserSelectableToggleablePresenter> filter = new FilterImpl<UserSelectableToggleablePresenter>();
        private List<UserSelectableToggleablePresenter> presenters = new List<UserSelectableToggleablePresenter>();

        private event Action<List<UserSelectableData>> OnDone;
        
        private GroupsListGeneric<UserSelectableToggleablePresenter> _itemsList;
        /// <summary>
        /// Built on first access with its pools and Enter handler; unlike the tags panel, no groups
        /// are registered up front.
        /// </summary>
        private GroupsListGeneric<UserSelectableToggleablePresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    userPrefab.CreatePool();
                    delimeterPrefab.CreatePool();

                    _itemsList = new GroupsListGeneric<UserSelectableToggleablePresenter>(listBuilder, DelimeterBuilder);
                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    _itemsList.ReOrder();
                }
                    
                return _itemsList;
            }
        }

        private IDelimeterInGroup DelimeterBuilder() { return new DelimeterPresenter(delimeterPrefab); }


        #region Logical hotkeys

        private ConsumersQueueAll queue;

        #endregion


        /// <summary>
        /// All wiring happens in Start. The first access to itemsList, and so its construction,
        /// comes from the clickCallback line below.
        /// </summary>
        private void Start()
        {
            doneButton.clickCallback += HandleDoneClicked;
            clearButton.clickCallback += HandleClearClicked;
            selectAllButton.clickCallback += HandleSelectAllClicked;
            filter.ConnectRequest(new ui6.generic_search.StringFilterRequest<UserSelectableToggleablePresenter>(objectsFilterView, 0));
            filter.OnFilterChanged += HandleFilterChanged;

            // Clicking or focusing the filter field clears the list's passive selection.
            objectsFilterView.TextField.clickCallback += itemsList.ClearAllPassiveSelected;
            objectsFilterView.TextField.focusCallback += (v) => itemsList.ClearAllPassiveSelected();

            InitHotkeys();
            IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
        }

        private void HandleMessageBoxWithScroll(bool visible)
        {
            listBuilder.SetScrollContainerPassive(visible);
        }

        bool IToggleConsumer.IsActive {
            get { return IsOpen(); }
        }

        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Edit Watchers");
            queue.Register(itemsList);
        }

        /// <summary>
        /// Skips input while the queue is still unset; Fill has no such check and relies on Start
        /// having run.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            if (queue != null)
                queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        public bool IsOpen() { return container.enabled; }

        public void ToggleVisible(bool visible)
        {
            itemsList.IsActive = visible;
            container.enabled = visible;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            OnDone = data.OnReturn;
            // users is copied because Refresh sorts it in place; watchers is read as given.
            Refresh(new List<UserSelectableData>(data.users), data.watchers);
        }

        void IClearable.Clear()
        {
            OnDone = null;
            ClearList();
        }

        private void ClearList()
        {
            presenters.Clear();
            itemsList.FullRefresh(presenters, true);
        }

        /// <summary>
        /// A user starts toggled when any watcher has the same Email (exact comparison), and the
        /// order key uses the caption from initData. After the full refresh, the filter text is
        /// emptied and focused, and the first item gets passive selection.
        /// </summary>
        private void Refresh(List<UserSelectableData> users, List<UserSelectableData> watchers)
        {
            ClearList();

            users.Sort(UserSelectableData.Compare);

            foreach (var user in users)
            {
                var initData = new UserSelectableToggleablePresenter.InitData(user, GROUP_ID, userPrefab);

                bool isToggled = watchers.Any(x => x.Email == user.Email);
                initData.orderInGroup = GetItemOrder(initData.caption, isToggled);
                initData.toggled = isToggled;

                var presenter = new UserSelectableToggleablePresenter(initData);
                presenter.OnClick += () => HandlePresenterClicked(presenter);
                presenters.Add(presenter);
            }

            itemsList.FullRefresh(presenters, true);
            objectsFilterView.TextField.Value = string.Empty;
            objectsFilterView.TextField.focus();
            itemsList.SelectFirstPresenterPassive();
        }

        private string GetItemOrder(string itemName, bool isToggled)
        {
            return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
        }

        /// <summary>
        /// The list decides which items this click changes, possibly several; each is set to the
        /// state the list reports.
        /// </summary>
        private void HandlePresenterClicked(UserSelectableToggleablePresenter presenter)
        {
            foreach (var item in itemsList.Presenter_OnClick(presenter))
            {
                item.data.Toggle(item.IsToggled);
            }
        }

        private void HandleItemsSelectedByEnter(List<ToggleDataStruct<UserSelectableToggleablePresenter>> toggledItems)
        {
            foreach (var item in toggledItems)
            {
                item.data.Toggle(item.IsToggled);
            }
        }

        /// <summary>
        /// Recomputes hidden state for every presenter, then refreshes only the delimiters instead
        /// of rebuilding the list.
        /// </summary>
        private void HandleFilterChanged()
        {
            presenters.ForEach(p => p.isFiltered = !filter.PassFilter(p));
            itemsList.RefreshDelimeters();
            RefreshNoMatchesLabel();
        }

        /// <summary>
        /// The label shows only when at least one user exists and every one is hidden, so an empty
        /// list shows nothing. The null check lets the label stay unassigned.
        /// </summary>
        private void RefreshNoMatchesLabel()
        {
            if (noMatchesFoundLabel != null)
            {
                var showLabel = presenters.Count > 0 && presenters.TrueForAll(p => p.isFiltered);
                noMatchesFoundLabel.enabled = showLabel;
                noMatchesFoundLabel.label.text = UserText.NoMatchesFound;
            }
        }

        /// <summary>
        /// Untoggles every presenter, including ones the filter hides.
        /// </summary>
        private void HandleClearClicked()
        {
            presenters.ForEach(p => p.Toggle(false));
        }

        /// <summary>
        /// Toggles every presenter on, including ones the filter hides.
        /// </summary>
        private void HandleSelectAllClicked()
        {
            presenters.ForEach(p => p.Toggle(true));
        }

        /// <summary>
        /// Reports toggled users in sorted order; toggled users hidden by the filter are included.
        /// </summary>
        private void HandleDoneClicked()
        {
            var selectedWatchers = presenters.FindAll(p => p.IsToggled).ConvertAll(p2 => p2.data);

            if (OnDone != null)
                OnDone(selectedWatchers);
        }
        
        /// <summary>
        /// Bundles the users to show, the current watchers and the Done callback; Refresh copies
        /// users but keeps watchers as given.
        /// </summary>
        public struct RefreshData
        {
            public RefreshData(List<UserSelectableData> users, List<UserSelectableData> watchers, Action<List<UserSelectableData>> onReturn)
            {
                this.users = users;
                this.watchers = watchers;
                OnReturn = onReturn;
            }

            public List<UserSelectableData> users;
            public List<UserSelectableData> watchers;
            public Action<List<UserSelectableData>> OnReturn;
        }
	}
}
