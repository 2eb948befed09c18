/*
 * Keeps a scrollable panel of rows for the other users in the current network room. The panel is
 * rebuilt through ListOfUsersBuilder when it is enabled while the builder reports itself dirty,
 * and again when the web connection comes back. Network join, leave and sync events add, remove or
 * re-filter single rows. Each row is parented under the scroll view when it passes the filter from
 * objectsFilterView, or under filteredElementsHolder when it does not. After each change
 * ArrangeItems restacks the visible rows, sizes the holder and updates the count label, and
 * UpdateEmptyMessage picks the text shown for an empty list; the join-all and close hotkeys reach
 * the panel through IConsumer.
 */
using UnityEngine;
using iGUI;
using amazon.lib.Notifier;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using aux;
using ralveto;
using application.logic;
using ui.screens;
using ui.common;
using input2;
using Daltalia.Localization;

namespace collaboration
{
    /// <summary>
    /// Displays online users
    /// </summary>
    [RequireComponent(typeof(iGUIElement))]
    [RequireComponent(typeof(ListOfUsersBuilder))]
    public class CollaborationListOfUsers : PanelChild, IToggleConsumer, IConsumer
    {
        public ui.common.Element closeWindowButton;

        public ui.iGUIScrollViewExtented scrollView;
        public ui.common.Element AddAll;

        public ui.common.Element onlineUserCount;

        /// <summary>
        /// Extra height added to the rows' total when sizing scrollViewHolder, in the same unscaled
        /// units as itemHeight.
        /// </summary>
        const float toolBarHeight = 144;
        /// <summary>
        /// Fixed vertical step between rows; ArrangeItems places row n at n times this value.
        /// </summary>
        const float itemHeight = 47;

        public iGUIElement scrollViewHolder;
        iGUIElement parentHolder;
       
        iGUIElement holder;
       
        [SerializeField]
        SimpleFilterViewImpl objectsFilterView;
        public Component filteredElementsHolder;

        /// <summary>
        /// Holds every row created, whether it is shown or filtered out, while the scroll view
        /// holds only the rows that pass the filter.
        /// </summary>
        private List<CollaborationUserElement2> userElements = new List<CollaborationUserElement2>();
        private FilterImpl<CollaborationUserElement2> filter = new FilterImpl<CollaborationUserElement2>();
        List<TriggerData> triggers;

        ListOfUsersBuilder listBuilder;
        
        /// <summary>
        /// Defines visibility of listOfUsers
        /// </summary>
        public override bool Visible
        {
            get { return holder.enabled; }
            set
            {
                // Returning on an unchanged value keeps a repeated assignment from refreshing the
                // rows again.
                if (Visible == value) return;

                holder.setEnabled( value );
                // Rows are refreshed only when the panel is being shown, not when it is hidden.
                if ( Visible ) Refresh();
            }
        }

        private void OnFilterChanged()
        {
            foreach ( CollaborationUserElement2 e in userElements)
            {
                // Rows move between the visible and hidden holders rather than being destroyed, so
                // changing the filter text keeps every row alive.
                e.transform.parent = filter.PassFilter(e) ? scrollView.transform : filteredElementsHolder.transform;
            }
            scrollView.refreshRect();
            ArrangeItems();
        }
        void Start()
        {
            LocalizationImpl.Instance.OnLanguageWasChanged += UpdateEmptyMessage;
        }
        protected override void Awake()
        {
            base.Awake();
            
            holder = GetComponent<iGUIElement>();

            listBuilder = GetComponent<ListOfUsersBuilder>();
            parentHolder = gameObject.transform.parent.GetComponent<iGUIContainer>();

            if ( AddAll != null ) AddAll.clickCallback += OnAddAll;

            // Enabling the panel rebuilds it only if the builder is dirty; ClearList runs first so
            // the rebuilt rows do not sit beside the old ones.
            holder.enableCallback += ( iGUIElement element ) =>
            {
                if ( !listBuilder.Dirty ) return;

                ClearList();
                StartCoroutine( listBuilder.BuildList(AddItem, ArrangeItems));    // will raise action each time we have a new item
            };

            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += AddUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += RemoveUser;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UserStateChanged;
            vim.Marker.api.OnTeamChanged += UpdateEmptyMessage;
            amazon.lib.Web.OnConnectionChanged += OnWebConnectionChanged;
            
            if (Singleton<NetworkControl>.Instance.Client != null)
            {
                Singleton<NetworkControl>.Instance.Client.OnRoomReadyLost += OnRoomReadyLost;
            }
            SceneLoader.Instance.SceneLoaded += OnSceneLoaded;
            if(objectsFilterView != null)
            {
                // The filter is only connected to a request, and only reports changes, when a
                // filter view is assigned.
                filter.ConnectRequest(new WatchersFilterRequest(objectsFilterView));
                filter.OnFilterChanged += OnFilterChanged;
            }

            if(closeWindowButton != null)
                closeWindowButton.clickCallback += OnClose;
            InitHotkeys();
        }

        bool IToggleConsumer.IsActive
        {
            get { return Visible; }
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            // After the triggers are matched, all input is consumed, so nothing else receives it
            // while this consumer is active.
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add("Camera Share");
            TriggerData.Fill(log, triggers, true);
        }

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>();
            // Ctrl+Shift+O presses AddAll and Escape presses the close button.
            triggers.Add(TriggerData.Generate(AddAll, new HotKeyConfig(KeyCode.O, KeyCode.LeftControl, KeyCode.LeftShift)));
            triggers.Add(TriggerData.Generate(closeWindowButton, new HotKeyConfig(KeyCode.Escape)));
        }

        private void OnRoomReadyLost()
        {
            // Losing the room is handled like losing the web connection: the list is cleared and
            // not rebuilt.
            OnWebConnectionChanged(false);            
        }

        private void OnWebConnectionChanged(bool state)
        {
            // The list is always cleared; it is rebuilt only when the connection is back (state
            // true).
            ClearList();
            if ( state)
                StartCoroutine(listBuilder.BuildList(AddItem, ArrangeItems));    // will raise action each time we have a new item
        }

        public override void Minimize()
        {

        }
        public override void Open() { }

        /// <summary>
        /// Closes the list of users
        /// </summary>
        private void OnClose()
        {
            objectsFilterView.TextField.Value = string.Empty;
            FireClosed();
        }

        /// <summary>
        /// Broadcasting Request to Join to [ALL] online users.
        /// </summary>
        private void OnAddAll()
        {
            // Walks userElements, so rows hidden by the filter are also sent the request.
            foreach (CollaborationUserElement2 u in userElements)
            {
                u.SendRequestToJoin();
            }
        }

        /// <summary>
        /// Adds a user
        /// </summary>
        /// <param name="user">User.</param>
        private void AddUser(NetworkUser user)
        {
            Debug.Log(string.Format("User {0} State {1}", user.FirstName, user.CameraShare_State));
            if (FindItem(user.UserId) != null) return; // should be false forever. but...
            // The builder makes the row and passes it to AddItem; false means the user was null or
            // local or the row could not be created, and nothing is rearranged.
            if (!listBuilder.AddUser(user, AddItem)) return;
            
            ArrangeItems();
            UpdateEmptyMessage();
        }

        /// <summary>
        /// Removes a user
        /// </summary>
        /// <param name="user">User.</param>
        private void RemoveUser(NetworkUser user)
        {
            if(user == null)
            {
                return;
            }

            // Rows are looked up by user id, case-insensitively, through FindItem.
            CollaborationUserElement2 el = FindItem(user.UserId);
            if (el == null)
            {
                // since there is an animation, the element can be released but not removed from the collection.
                userElements.Remove(el);
                return;
            }
            RemoveItem(el);
            UpdateEmptyMessage();
        }

        private void UserStateChanged()
        {
            // Applies the same filter rule as OnFilterChanged, but only reparents rows whose
            // holder actually has to change.
            foreach(CollaborationUserElement2 element in userElements)
            {
                if(filter.PassFilter(element))
                {
                    if (element.transform.parent != scrollView.transform)
                        element.transform.parent = scrollView.transform;
                }
                else
                {
                    if (element.transform.parent != filteredElementsHolder.transform)
                        element.transform.parent = filteredElementsHolder.transform;
                }                
            }
            ArrangeItems();
            UpdateEmptyMessage();
        }

        /// <summary>
        /// Adds an item
        /// </summary>
        /// <param name="item">Item.</param>
        private void AddItem(CollaborationUserElement2 item)
        {
            if (null == item || scrollView == null) return;
            // Rows take the scroll view's current width so they span the list.
            float width = scrollView.rect.width;
            item.Holder.setWidth(width);
            // New rows go straight to the holder that matches the current filter.
            item.transform.parent = filter.PassFilter(item) ? scrollView.transform : filteredElementsHolder.transform;
            userElements.Add( item );
        }

        /// <summary>
        /// Removes an item
        /// </summary>
        /// <param name="item">Item.</param>
        private void RemoveItem(CollaborationUserElement2 item)
        {
            if (null == item || scrollView == null) return;
            // A row that fails the filter sits in the hidden holder rather than the scroll view,
            // so only that case is destroyed directly here.
            scrollView.removeElement(item.Holder);
            userElements.Remove(item);
            if (!filter.PassFilter(item))
                DestroyImmediate(item.gameObject);

            ArrangeItems();
        }

        private void ClearList()
        {
            // The empty message is updated before the scroll view check, so it still runs when no
            // scroll view is assigned.
            UpdateEmptyMessage();
            // If the scroll view holds no items only the rows in the filtered holder are cleared.
            if (scrollView == null) return;

            // Visible rows are cleared through the scroll view, rows excluded by the filter are
            // destroyed directly, and then the tracking list is emptied.
            if (scrollView.itemCount > 0) scrollView.removeAll();
            foreach (CollaborationUserElement2 element in filter.ExcludeFilter(userElements))
            {
                DestroyImmediate(element.gameObject);
            }
            userElements.Clear();
        }

        /// <summary>
        /// Is there item with such id already ?
        /// </summary>
        /// <returns>CollaborationUserItem</returns>
        /// <param name="id">Identifier.</param>
        public CollaborationUserElement2 FindItem(string id)
        {
            // A null or empty id never matches and returns null.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (CollaborationUserElement2 c in userElements)
            {
                CollaborationUserElement2 component = c.GetComponent<CollaborationUserElement2>();
                if (component == null) continue;
                // Ids are compared case-insensitively with the invariant culture, so "AB" and "ab"
                // are the same user.
                if (component.id.Equals(id, StringComparison.InvariantCultureIgnoreCase)) return component;
            }
            return null;
        }

        void ArrangeItems()
        {
            scrollView.refreshRect();

            // The count label shows only the rows in the scroll view, so filtered-out users are
            // not counted.
            UpdateUserCount(scrollView.items.Length);
            
            if (scrollView.itemCount == 0) {
                return;
            }

            Rect R = scrollView.getAbsoluteRectNonScaled();

            // Limit total height of list
            var itemcount = scrollView.items.Length == 0 ? 1 : scrollView.items.Length;
            var listHeight = itemHeight * itemcount;

            float height = 0;
            // Rows are stacked from the top: with three rows the Y values are 0, 47 and 94, and
            // height ends at 141.
            foreach (iGUIElement item in scrollView.items)
            {
                item.setY(height);
                height += itemHeight;
            }

            var parentHeight = parentHolder.getAbsoluteRectNonScaled().height;
            // Holder height is the rows plus the toolbar, capped at the parent's height; for three
            // rows that is 141 + 144 = 285 unless the parent is shorter.
            float targetSVHeight = Mathf.Min(listHeight + toolBarHeight, parentHeight);

            // Scroll area height is one less than the stacked height, for example 140 for three
            // rows.
            scrollView.areaHeight = height > 0 ? height - 1 : 0;
            // When the content is taller than the view it scrolls to the bottom: an area of 140 in
            // a view 100 high gives a scroll position of 40, otherwise 0.
            scrollView.scrollPosition.y = scrollView.areaHeight > R.height ? scrollView.areaHeight - R.height : 0;
            scrollViewHolder.setHeight(targetSVHeight);
        }

        /// <summary>
        /// Show online users count number
        /// </summary>
        private void UpdateUserCount( int userCount )
        {
            if (onlineUserCount != null)
            {
                // UserText.OnlineUserCount is used as a format string that receives the count.
                onlineUserCount.label.text = string.Format(UserText.OnlineUserCount, userCount);
            }
        }

        /// <summary>
        /// Refresh every user item. Look if he has gone offline, or came back
        /// </summary>
        private void Refresh()
        {
            foreach (CollaborationUserElement2 item in userElements )
            {
                // Each row recomputes its state first, and its action UI is then updated from that
                // state.
                item.UpdateState2();
                item.UpdateActionUI();
            }
        }

        private void SetEmptyMessage(string message)
        {
            if (scrollView != null) scrollView.NoElementsMessage = message;
        }

        /// <summary>
        /// Empty message rules: first user should see: "You are alone on this project"
        /// Second: you invited nobody
        /// Third: offline user
        /// </summary>
        private void UpdateEmptyMessage()
        {
            // The checks run in order: people in the camera-share room but nothing listed gives
            // the no-matches text; if not, a client that is not ready gives the no-connection
            // text; if not, a team of at most one gives nobody-invited and a larger team gives
            // everyone-offline.
            if ( Singleton< NumberOfUsersInCameraShareRoom >.Instance.UserCount > 0 )
            {
                SetEmptyMessage( UserText.noMatchesMessage );
            }
            else if ( !Singleton<NetworkControl>.Instance.Client.IsReady )
            {
                SetEmptyMessage( UserText.noConnectionToServiceMessage );
            }
            else
            {
                List<Project.TeamUser> allusers;
                vim.Marker.api.GetTeam( out allusers );
                if ( allusers == null )
                {
                    // A null team list falls back to the no-matches text.
                    SetEmptyMessage( UserText.noMatchesMessage );
                }
                else
                {
                    SetEmptyMessage( allusers.Count <= 1 ? UserText.nobodyInvitedMessage : UserText.everyoneOfflineMessage );
                }
            }
        }

        private void OnSceneLoaded()
        {
            UpdateEmptyMessage();
        }
    }
}
