/*
 * Shows one remote collaborator as a list row and turns clicks on it into camera-share requests.
 * Initialize binds a NetworkUser to the row, and the person setter then derives a StateEnum
 * through DetermineState from both that user's and the local user's camera-share state; each state
 * change runs UpdateUI. While the component is enabled, network client events re-run
 * DetermineState. Clicks on the action elements go through Selector, which picks a join, swap or
 * session-join call based on the current State. UpdateUI repaints colors, names and the one action
 * element matching the state, then fetches profile info and the avatar asynchronously.
 */
using amazon.lib.Notifier;
using aux;
using iGUI;
using services;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using vim;
using static amazon.lib.Notifier.NetworkUser;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

namespace collaboration
{
    [RequireComponent(typeof(iGUIPanel))]
    public class CollaborationUserElement2 : MonoBehaviour
    {
        /// <summary>
        /// The ordinal of each value matters because UpdateActionUI uses it as an index into
        /// actionElements, so reordering or inserting values shifts which element is shown for a
        /// state.
        /// </summary>
        public enum StateEnum
        {
            Unknown,
            Buzy,
            Free,
            IsRequestingToJoin,

            AnotherSessionAdminFree,
            AnotherSessionAdminBuzy,
            AnotherSessionUser,

            TheSameSessionAdmin,
            TheSameSessionUser,

            HaveSentRequestToSwap
        }

        /// <summary>
        /// Its background color is chosen by UpdateBackgroundStatusColor on every UpdateUI.
        /// </summary>
        public iGUIPanel backgroundCollaborationStatusHolder;   //sliding panel

        public Color backgroundTheSameSessionColor = Color.green;
        public Color backgroundHaveSentRequestToSwap = Color.blue;
        public Color backgroundDefaultColor = Color.white;
        /// <summary>
        /// Reapplied to the requesting row and the first title row at the start of each UpdateUI,
        /// so a swap highlight from an earlier state does not linger.
        /// </summary>
        public Color defaultTextColor = new Color(0x4c, 0x4c, 0x4c);
        public Texture2D defaultAvatarImage;

        public iGUIImage avatar;
        public iGUIImage avatarBorder;
        public iGUIImage avatarBackground;

        [SerializeField]
        private ui.common.Element titleRow1Element;
        [SerializeField]
        private ui.common.Element titleRow2Element;
        [SerializeField]
        private ui.common.Element requestingElement;
        /// <summary>
        /// Indexed by StateEnum ordinal; entries may be null for Awake, which skips them when
        /// wiring clicks.
        /// </summary>
        public List<ui.common.Element> actionElements;

        /// <summary>
        /// Runs after every click handled by Selector, whatever the state; the empty default lets
        /// it be called without a null check.
        /// </summary>
        public Action OnSelectorClick = () => { };

        #region

        private string _id;
        /// <summary>
        /// Setting a new id also renames the GameObject using the bound user's e-mail, or "unknown"
        /// when no user is bound; assigning the same id does nothing.
        /// </summary>
        public string id
        {
            get => _id;
            protected set
            {
                if (_id == value)
                {
                    return;
                }
                _id = value;
                gameObject.name = string.Format("id: {0}, {1}", _id, _user != null ? _user.EMail : "unknown");
            }
        }

        public iGUIPanel Holder { get; private set; }

        /// <summary>
        /// Starts the row with the no-user id, repaints whenever the bound user changes, and routes
        /// each non-null action element's click to Selector.
        /// </summary>
        private void Awake()
        {
            Holder = GetComponent<iGUIPanel>();

            id = NoOnlineUsersId;
            UserChanged += (user) =>
            {
                UpdateUI();
            };
            foreach (var actionElement in actionElements)
            {
                if (actionElement == null)
                {
                    continue;
                }
                actionElement.clickCallback += Selector;
            }
        }

        /// <summary>
        /// Each of these events re-evaluates State: sync updates do so unconditionally, the rest
        /// only when the event concerns this row's user (see UpdateState).
        /// </summary>
        private void OnEnable()
        {
            Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateState2;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateState;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateState;
            Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel += UpdateState;
            Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += UpdateState;
            Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += UpdateState;
        }

        /// <summary>
        /// The null checks let this run from both OnDisable and OnDestroy even when the singleton
        /// or its client is no longer available.
        /// </summary>
        private void Unsubscribe()
        {
            if (Singleton<NetworkControl>.Instance != null
                && (Singleton<NetworkControl>.Instance.Client != null))
            {
                Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates -= UpdateState2;
                Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined -= UpdateState;
                Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved -= UpdateState;
                Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel -= UpdateState;
                Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap -= UpdateState;
                Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel -= UpdateState;
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void OnDestroy()
        {
            Unsubscribe();
            // Releases the avatar texture held through TextureCache, which RefreshUI fills via
            // RefreshGameObjectTexture.
            TextureCache.UnuseTexture(avatar);
        }

        #endregion

        #region
        /// <summary>
        /// The local user never gets a row of its own: passing it resets the id to NoOnlineUsersId
        /// and leaves person unchanged. Passing null clears person, which makes DetermineState
        /// return Unknown.
        /// </summary>
        public void Initialize(NetworkUser user)
        {
            if (user != null && user.IsLocal)
            {
                id = NoOnlineUsersId;
                return;
            }
            person = user;
        }

        private NetworkUser _user;
        public NetworkUser person
        {
            get => _user; 
            private set
            {
                if (_user == value)
                {
                    return;
                }

                // _user is stored before id is assigned so the GameObject name built by the id
                // setter uses the new user's e-mail; with a null user the old id is kept.
                _user = value;
                id = _user != null ? _user.UserId : id;
                // State is recomputed before UserChanged fires; both the State setter and the
                // UserChanged handler call UpdateUI, so one user change may repaint twice.
                State = DetermineState();
                UserChanged?.Invoke(_user);
            }
        }
        public event Action<NetworkUser> UserChanged;

        /// <summary>
        /// These read the client on each access, so they reflect the current camera-share links
        /// rather than values captured at Initialize.
        /// </summary>
        private NetworkUser localUser => Singleton<NetworkControl>.Instance.Client.LocalUser;
        private NetworkUser localUserMaster => localUser.CameraShare_Master;

        private NetworkUser personMaster => person.CameraShare_Master;
        #endregion

        #region State
        /// <summary>
        /// Id for a row with no remote user, set in Awake and when Initialize receives the local
        /// user.
        /// </summary>
        public const string NoOnlineUsersId = "NoOnlineUsers";
        private StateEnum _state;
        /// <summary>
        /// Receives the old state, the new state and the bound user; it is invoked before _state is
        /// overwritten, so State still returns the old value inside a handler.
        /// </summary>
        public Action<StateEnum, StateEnum, NetworkUser> StateChanged;

        /// <summary>
        /// Dispatches a click by the stored State: Free sends a join request, HaveSentRequestToSwap
        /// accepts the swap, AnotherSessionAdminFree and AnotherSessionUser join that session, and
        /// every other state does nothing.
        /// </summary>
        private void Selector()
        {
            Debug.LogFormat("click callback: {0}", State);
            switch (State)
            {
                case StateEnum.Free:
                    SendRequestToJoin();
                    break;
                case StateEnum.HaveSentRequestToSwap:
                    AcceptRequestToSwap();
                    break;
                case StateEnum.AnotherSessionAdminFree:
                case StateEnum.AnotherSessionUser:
                    JoinToSession();
                    break;

                case StateEnum.IsRequestingToJoin:
                case StateEnum.AnotherSessionAdminBuzy:

                    break;
            }
            OnSelectorClick();
        }

        public void SendRequestToJoin()
        {
            // Only proceeds for a remote user who is free and whose row is in Free, meaning the
            // local user is free or a master and the person has no pending join request.
            if(person == null ||person.IsLocal || person.CameraShare_State != CameraShareState.CameraShare_Free || State != StateEnum.Free)
            {
                return;
            }
            Debug.LogFormat("Send request to join: {0} ({1} {2})", person.UserId, person.FirstName, person.LastName);
            Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(person);
            // State is re-evaluated right after the request so the row follows whatever the client
            // reports at that point.
            State = DetermineState();
        }

        private void AcceptRequestToSwap()
        {
            // Only a remote slave can be swapped with; Selector reaches this in
            // HaveSentRequestToSwap, i.e. for a slave in the local session that asked for control.
            if (person == null || person.IsLocal || person.CameraShare_State != CameraShareState.CameraShare_Slave)
            {
                return;
            }
            Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(person);
        }

        private void JoinToSession()
        {
            if(person == null)
            {
                return;
            }

            // Clicking a master or any of its slaves targets the master: for a slave row, the join
            // goes to that slave's CameraShare_Master.
            NetworkUser master = person.CameraShare_State == CameraShareState.CameraShare_Master ? person : person.CameraShare_Master;
            // Stops if the resolved master is the local user or is no longer a master.
            if (master.IsLocal || master.CameraShare_State != CameraShareState.CameraShare_Master)
            {
                return;
            }

            // A local user already following another master is asked to confirm the switch first,
            // and the join runs only when the user answers OK.
            if (localUser.CameraShare_State == CameraShareState.CameraShare_Slave)
            {
                MessageBoxPopup.Instance.ShowConfirmation(UserText.CollaborationSwitchToAnotherSession,
                    (ok) =>
                     {
                         if (ok)
                         {
                             Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
                         }
                     });
                return;
            }

            Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);   
        }


        public void UpdateState2()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // callback arriving after destruction returns here.
            if (this == null)
            {
                return;
            }
            State = DetermineState();
        }

        private void UpdateState(NetworkUser user)
        {
            if (this == null)
            {
                return;
            }
            // Join, leave, cancel and swap events only matter to the row bound to that user.
            if (person != user)
            {
                return;
            }
            State = DetermineState();
        }
        public StateEnum State
        {
            get
            {
                return _state;
            }
            set
            {
                // UpdateUI runs only on a real change; assigning the current value returns early
                // without raising StateChanged.
                if (_state == value)
                {
                    return;
                }

                StateChanged?.Invoke(_state, value, person);

                _state = value;

                UpdateUI(); 
            }
        }

        private StateEnum DetermineState()
        {
            // Without a bound user or a loaded scene the row is Unknown; otherwise the person's
            // camera-share state is read against the local user's.
            if(person == null)
            {
                return StateEnum.Unknown;
            }

            if (LoadedProject.Instance == null || (!LoadedProject.HasScene()))
            {
                return StateEnum.Unknown;
            }

            switch (person.CameraShare_State)
            {
                case CameraShareState.CameraShare_Free:
                    // A free person can be invited only while the local user is free or a master;
                    // a join request count above zero shows IsRequestingToJoin instead. If the
                    // local user is a slave, the person reads as Buzy.
                    if (localUser.CameraShare_State == CameraShareState.CameraShare_Master ||
                        localUser.CameraShare_State == CameraShareState.CameraShare_Free)
                    {
                        if (person.CameraShare_JoinRequests <= 0)
                        {
                            return StateEnum.Free;
                        }
                        else
                        {
                            return StateEnum.IsRequestingToJoin;
                        }
                    }
                    return StateEnum.Buzy;
                case CameraShareState.CameraShare_RequestToMaster:
                    return StateEnum.Buzy;
                case CameraShareState.CameraShare_Master:
                    // The person leads a session: the local user's own master gives
                    // TheSameSessionAdmin; otherwise it is AnotherSessionAdminBuzy when the local
                    // user is itself a master, which Selector ignores, and AnotherSessionAdminFree
                    // when it is not.
                    if (person == localUserMaster)
                    {
                        return StateEnum.TheSameSessionAdmin;
                    }
                    else
                    {
                        if (localUser.CameraShare_State == CameraShareState.CameraShare_Master)
                        {
                            return StateEnum.AnotherSessionAdminBuzy;
                        }
                        else
                        {
                            return StateEnum.AnotherSessionAdminFree;
                        }
                    }
                
                case CameraShareState.CameraShare_Slave:
                    // A slave whose master is neither the local user nor the local user's master
                    // belongs to another session; otherwise it is in the local session, and a
                    // pending swap request takes precedence over TheSameSessionUser.
                    if (personMaster != localUser && personMaster != localUserMaster)
                    {
                        return StateEnum.AnotherSessionUser;
                    }
                    else
                    {
                        if (person.CameraShare_SwapRequest)
                        {
                            return StateEnum.HaveSentRequestToSwap;
                        }
                    }
                    return StateEnum.TheSameSessionUser;
            }

            // Camera-share states not handled by the switch map to Unknown.
            return StateEnum.Unknown;
        }
        #endregion

        #region UpdateUI
        public void UpdateUI()
        {
            requestingElement.Style.normal.textColor = defaultTextColor;
            titleRow1Element.Style.normal.textColor = defaultTextColor;
            // True when the person is the local user's master, when the person's master is the
            // local user, or when both follow the same master.
            bool isSameSessionUser = localUserMaster == person || (person != null) && (personMaster != null) && (localUser == personMaster) || (person != null) && (personMaster != null) && (localUserMaster == personMaster);

            // color is never changed below, so Holder and avatarBackground are always painted
            // white; the status color goes to backgroundCollaborationStatusHolder instead.
            Color color = Color.white;

            if (person != null)
            {
                if (requestingElement != null)
                {
                    // A same-session swap request tints both the requesting label and the first
                    // title row with the swap color.
                    if (person.CameraShare_SwapRequest && isSameSessionUser)
                    {
                        requestingElement.Style.normal.textColor = backgroundHaveSentRequestToSwap;
                        titleRow1Element.Style.normal.textColor = backgroundHaveSentRequestToSwap;
                    }

                    // The requesting label shows for a same-session swap request or a pending
                    // join; its text is "Connecting" for the join case and "Requesting control"
                    // otherwise.
                    bool visible = (person.CameraShare_SwapRequest && isSameSessionUser)
                               || (State == StateEnum.IsRequestingToJoin);
                    requestingElement.setEnabled(visible);
                    requestingElement.Title = State == StateEnum.IsRequestingToJoin ? "Connecting" : "Requesting control";
                }
            }

            SetUserName(person);
            Holder.backgroundColor = color;
            avatarBackground.backgroundColor = color;
          
            UpdateBackgroundStatusColor();

            UpdateActionUI();

            // Only one profile fetch runs at a time: while getUserInfoCoroutine is set, later
            // calls skip the fetch, and the callback clears the field after RefreshUI.
            if (getUserInfoCoroutine != null)
            {
                return;
            }

            // With no bound person an empty user id is requested.
            var coroutine = Singleton<AccountController>.Instance.GetUserInfo(person != null ? person.UserId : string.Empty, (info) =>
            {
                RefreshUI(info);
                getUserInfoCoroutine = null;
            });

            getUserInfoCoroutine = StartCoroutine(coroutine);
        }

        private void UpdateBackgroundStatusColor()
        {
            // Same-session admin and user rows get backgroundTheSameSessionColor from a fresh
            // DetermineState; a stored HaveSentRequestToSwap overrides it with the swap color;
            // every other case keeps backgroundDefaultColor.
            Color color = backgroundDefaultColor;
            if (DetermineState() == StateEnum.TheSameSessionUser)
            {
                color = backgroundTheSameSessionColor;
            }
            else if (DetermineState() == StateEnum.TheSameSessionAdmin)
            {
                color = backgroundTheSameSessionColor;
            }
            if (State == StateEnum.HaveSentRequestToSwap)
            {
                color = backgroundHaveSentRequestToSwap;
            }
            backgroundCollaborationStatusHolder.backgroundColor = color;
        }

        public void UpdateActionUI()
        {
            // The ordinal picks the element: State Free (2) enables actionElements[2] and disables
            // all others, while Unknown (0) enables element 0 but marks it Blocked.
            int elementIndex = (int)State;

            // If the list has no entry for the current ordinal, the elements shown before stay as
            // they were.
            if (actionElements.Count <= elementIndex)
            {
                return;
            }
            var element = actionElements[elementIndex];

            actionElements.ForEach((e) => e.setEnabled(false));

            element.setEnabled(true);
            element.Blocked = State == StateEnum.Unknown;
        }

        private void RefreshUI(UserInfo info)
        {
            if (avatar != null)
            {
                // The default avatar is shown until the download callback swaps in the fetched
                // texture.
                avatar.image = defaultAvatarImage;
            }

            SetUserName(info);

            if (info != null && !string.IsNullOrEmpty(info.AvatarUrl) && avatar != null)
            {
                aux.ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (texture) =>
                {
                    aux.TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
                });
            }
        }

        /// <summary>
        /// Layout depends on whether requestingElement is enabled: if so, the full name goes on the
        /// first row and the second row is emptied and hidden to leave room for the label;
        /// otherwise first and last names take one row each.
        /// </summary>
        private void SetUserName(NetworkUser person)
        {
            if (person != null)
            {
                if (requestingElement.enabled)
                {
                    titleRow1Element.Title = person.FirstName + ' ' + person.LastName;
                    titleRow2Element.Title = string.Empty;
                    titleRow2Element.setEnabled(false);
                }
                else
                {
                    titleRow1Element.Title = person.FirstName;
                    titleRow2Element.Title = person.LastName;
                    titleRow2Element.setEnabled(true);
                }
            }
            else
            {
                titleRow1Element.Title = string.Empty;
                titleRow2Element.Title = string.Empty;
            }
        }

        /// <summary>
        /// Same layout rule as the NetworkUser overload but fed from profile info; the full name is
        /// written only while a person is still bound.
        /// </summary>
        private void SetUserName(UserInfo info)
        {
            if (info != null)
            {
                if (requestingElement.enabled)
                {
                    titleRow1Element.Title = person != null ?  info.FirstName + ' ' + info.LastName : string.Empty;
                    titleRow2Element.Title = string.Empty;
                    titleRow2Element.setEnabled(false);
                }
                else
                {
                    titleRow1Element.Title = info.FirstName;
                    titleRow2Element.Title = info.LastName;
                    titleRow1Element.setEnabled(true);
                }
            }
            else
            {
                titleRow1Element.Title = string.Empty;
                titleRow2Element.Title = string.Empty;
            }
        }
        #endregion

        /// <summary>
        /// Handle of the pending GetUserInfo coroutine, null when none is running.
        /// </summary>
        private Coroutine getUserInfoCoroutine;
    }
}
