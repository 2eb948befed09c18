/*
 * Keeps a list of per-user presenters for camera sharing in step with the network room, and wires
 * their invite, give-control and join buttons to the client's camera-share operations. On a
 * project change, the list is cleared and the web and client events are unsubscribed. They are
 * subscribed again only when change operations are enabled, and the list is then rebuilt from the
 * room if connected. Join, leave and state events add, remove or refresh presenters. While the
 * canvas is hidden, toolbar refreshes after a join or leave are deferred through a dirty flag
 * until SetIsActive(true). The filter hides rows by full name, and one caption explains an empty
 * or fully filtered list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using amazon.lib.Notifier;
using aux;
using collaboration;
using UnityEngine;
using ui6;
using ui6.windows;
using ralveto;
using Web = amazon.lib.Web;

public class CameraShareControler : MonoBehaviour
{
	[SerializeField] private CameraShareView view;

	/// <summary>
	/// Handed to the list builder's holder in Awake. After every change to it, ListBuilder.SetDirty
	/// is called so the shown list catches up.
	/// </summary>
	private List<CollaborationUserElement5Presenter> users = new();
	private CollaborationUserElement5Presenter.Context presenterContext;

	private FilterImpl<string> filter = new();

	DummyCoroutineHolder _dummyCoroutineHolder;
	/// <summary>
	/// Resolved on first use and cached. Its StartCoroutine goes to every presenter through the
	/// shared context built in Awake.
	/// </summary>
	DummyCoroutineHolder dummyCoroutineHolder
	{
		get
		{
			if (_dummyCoroutineHolder == null)
			{
				_dummyCoroutineHolder = Singleton<DummyCoroutineHolder>.Instance;
			}
			return _dummyCoroutineHolder;
		}
	}

	/// <summary>
	/// The controller counts as active exactly when the view's canvas is enabled.
	/// </summary>
	private bool isActive
	{
		get { return view.Canvas.enabled; }
	}

	/// <summary>
	/// Only project, button, filter and language events are hooked here. Network events are
	/// attached per project in SubscribeToEvents.
	/// </summary>
	void Awake()
	{
		presenterContext = new CollaborationUserElement5Presenter.Context
		{
			ViewPrefab = view.UserElementPrefab,
			StartCoroutine = dummyCoroutineHolder.StartCoroutine
		};

		ElementsHolderCustom<CollaborationUserElement5Presenter> holder = new(users);
		view.ListBuilder.LinkList(holder);

		LoadedProject.OnProjectWasChanged += LoadedProjectChanged;

		view.ButtonInviteAll.onClick.AddListener(InviteAllButtonClickedHandler);

		filter.OnFilterChanged += FilterRefreshedHandler;
		filter.ConnectRequest(new StringFilterRequest5(view.FilterView, 0));

		Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshNoUsersCaption;
	}

	/// <summary>
	/// Set when a user joins or leaves while hidden, so that the online count and the invite-all
	/// state are refreshed once on the next show.
	/// </summary>
	bool isToolbarStateDirty;

	public void SetIsActive(bool value)
	{
		view.Canvas.enabled = value;
		view.ListBuilder.IsActive = value;

		if (value)
		{
			if (isToolbarStateDirty)
			{
				isToolbarStateDirty = false;
				RefreshToolbar();
			}

			view.ListBuilder.SetDirty();

			RefreshNoUsersCaption();
			FilterRefreshedHandler();

			HelperV5.HackRefreshCanvasPixelPerfect(view.Canvas);
		}
		else
		{
			// Hiding releases each presenter but keeps it in the list. ClearUserList, by contrast,
			// also disposes the presenters and removes them.
			foreach (var item in users)
				item.Release();
		}
	}

	void ClearUserList()
	{
		foreach (var item in users)
			ReleaseUserPresenter(item);

		users.Clear();

		view.ListBuilder.SetDirty();
	}

	void BuildUserList()
	{
		// The room is read only when the client exists and is ready. Without a room the list stays
		// empty.
		EvvirelRoom room = (Singleton<NetworkControl>.Instance.Client == null || !Singleton<NetworkControl>.Instance.Client.IsReady) ? null : Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom;
		if (room == null)
			return;

		foreach (var item in room.Users)
			TryAddUserToList(item.Value);

		FilterRefreshedHandler();
		RefreshNoUsersCaption();
		RefreshToolbar();

		view.ListBuilder.SetDirty();
	}

	/// <summary>
	/// Skips null, the local user and editor users, so users.Count counts only the remaining remote
	/// users.
	/// </summary>
	void TryAddUserToList(NetworkUser user)
	{
		if (user == null)
			return;
		if (user.IsLocal)
			return;
		if (Singleton<CollaborationManager>.Instance.IsEditorUser(user))
			return;

		var presenter = SpawnUserPresenter(user);
		users.Add(presenter);
		view.ListBuilder.SetDirty();
	}

	CollaborationUserElement5Presenter SpawnUserPresenter(NetworkUser user)
	{
		CollaborationUserElement5Presenter presenter = new(presenterContext, user);

		// Each lambda captures its own presenter, so one shared handler per button knows which row
		// was clicked.
		presenter.OnInviteButtonClicked += () => { Presenter_InviteButtonClickHandler(presenter); };
		presenter.OnGiveControlButtonClicked += () => { Presenter_GiveControlButtonClickHandler(presenter); };
		presenter.OnJoinButtonClicked += () => { Presenter_JoinButtonClickHandler(presenter); };

		presenter.StateChanged += SendNotification;

		return presenter;
	}

	/// <summary>
	/// Raises the started-new-session notification only for a user who is a sharing master and
	/// whose row moves from Free into one of the three another-session states. Every other
	/// transition is ignored.
	/// </summary>
	void SendNotification(CollaborationUserElement5Presenter.StateEnum previousState, CollaborationUserElement5Presenter.StateEnum state, NetworkUser user)
	{
		if (user.CameraShare_State != NetworkUser.CameraShareState.Master)
			return;

		if (previousState != CollaborationUserElement5Presenter.StateEnum.Free)
			return;

		switch (state)
		{
			case CollaborationUserElement5Presenter.StateEnum.AnotherSessionAdminBuzy:
			case CollaborationUserElement5Presenter.StateEnum.AnotherSessionAdminFree:
			case CollaborationUserElement5Presenter.StateEnum.AnotherSessionUser:
				var model = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(user);
				Singleton<notifications.NotificationViewer>.Instance.AddNotification(model);
				break;
		}
	}

	void Presenter_InviteButtonClickHandler(CollaborationUserElement5Presenter user)
	{
		InviteUser(user);
	}

	void Presenter_GiveControlButtonClickHandler(CollaborationUserElement5Presenter user)
	{
		var person = user.Person;
		// Control can be handed only to a remote user who is currently a slave.
		if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Slave)
			return;

		Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(person);
	}

	void Presenter_JoinButtonClickHandler(CollaborationUserElement5Presenter user)
	{
		var person = user.Person;
		if (person == null)
			return;

		// Joining targets the session master: the person if they are the master, otherwise their
		// master. Nothing happens if that user is local or is no longer a master.
		var master = (person.CameraShare_State == NetworkUser.CameraShareState.Master) ? person : person.CameraShare_Master;
		if (master.IsLocal || master.CameraShare_State != NetworkUser.CameraShareState.Master)
			return;

		// The local user is already a slave, so switching to another session needs confirmation
		// first. The join is sent only if the user agrees.
		if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
		{
			MessageBoxPopup.Instance.ShowConfirmation(UserText.CollaborationSwitchToAnotherSession, (ok) =>
			{
				if (ok)
					Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
			});
		}
		else
		{
			Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
		}
	}

	/// <summary>
	/// Always rebuilds from scratch. A disconnect leaves the list empty, and a reconnect fills it
	/// again from the room.
	/// </summary>
	void WebConnectionChanged(bool state)
	{
		ClearUserList();
		if (state)
			BuildUserList();

		RefreshNoUsersCaption();
	}

	void UserAddedHandler(NetworkUser user)
	{
		TryAddUserToList(user);

		if (isActive)
		{
			RefreshToolbar();
			RefreshNoUsersCaption();
			FilterRefreshedHandler();
		}
		else
		{
			isToolbarStateDirty = true;
		}
	}

	void UserRemovedHandler(NetworkUser user)
	{
		if (user.IsLocal)
			return;

		// Matches by user id and removes at most one presenter. An unknown id leaves the list
		// unchanged.
		for (int i = 0; i < users.Count; ++i)
		{
			if (users[i].Id == user.UserId)
			{
				ReleaseUserPresenter(users[i]);
				users.RemoveAt(i);
				break;
			}
		}

		if (isActive)
		{
			RefreshToolbar();
			RefreshNoUsersCaption();
		}
		else
		{
			isToolbarStateDirty = true;
		}

		view.ListBuilder.SetDirty();
	}

	/// <summary>
	/// Release, then Dispose: the full teardown for a presenter that leaves the list for good.
	/// </summary>
	void ReleaseUserPresenter(CollaborationUserElement5Presenter presenter)
	{
		presenter.Release();
		presenter.Dispose();
	}

	void RefreshToolbar()
	{
		RefreshUsersOnlineCaption();
		RefreshInviteAllInteractable();
	}

	void RefreshUsersOnlineCaption()
	{
		// users.Count fills the first placeholder of the online-count format.
		view.UsersOnlineCaption.text = string.Format(UserText.OnlineUserCount, users.Count);
	}

	void RefreshInviteAllInteractable()
	{
		// Enabled only when at least one user is listed and change operations are allowed.
		view.ButtonInviteAll.interactable = users.Count > 0 && GlobalObservers.isChangeOperationsEnabled.Value;
	}

	void InviteAllButtonClickedHandler()
	{
		// Only rows in the Free state are invited, and InviteUser checks the network state again
		// before sending.
		foreach (var item in users)
		{
			if (item.State == CollaborationUserElement5Presenter.StateEnum.Free)
				InviteUser(item);
		}
	}

	void InviteUser(CollaborationUserElement5Presenter user)
	{
		var person = user.Person;
		// Both the user's network state and the row state must be Free. After the request is sent,
		// the row reads its state again.
		if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Free)
			return;

		if (user.State != CollaborationUserElement5Presenter.StateEnum.Free)
			return;

		Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(person);
		user.RefreshState();
	}

	void UserChangedHandler(NetworkUser user)
	{
		foreach (var item in users)
		{
			// Compares presenters to the user by reference.
			if (item.Person == user)
				item.RefreshState();
		}
	}

	void UserSyncStateChangedHandler()
	{
		foreach (var item in users)
			item.RefreshState();
	}

	void FilterRefreshedHandler()
	{
		foreach (var item in users)
			item.isFiltered = !filter.PassFilter((item.FirstName + " " + item.LastName));

		view.ListBuilder.SetDirty();
		RefreshNoUsersCaption();
	}

	void RefreshNoUsersCaption()
	{
		var text = GetNoUserCaption();
		view.NoUserCaptionContainer.SetActive(!string.IsNullOrEmpty(text));
		view.NoUserCaption.text = text;
	}

	/// <summary>
	/// The checks run in priority order, so view-only mode outranks a missing connection, and so
	/// on. Null means visible rows exist, and the caption container is hidden. Example: with the
	/// client connected, a team of 3 and no remote users listed, the result is
	/// everyoneOfflineMessage; with a team of 1 it is nobodyInvitedMessage.
	/// </summary>
	string GetNoUserCaption()
	{
		if (!GlobalObservers.isChangeOperationsEnabled.Value)
			return UserText.CameraShare_ViewOnlyMode;

		if (!Singleton<NetworkControl>.Instance.Client.IsReady)
			return UserText.noConnectionToServiceMessage;

		vim.Marker.api.GetTeam(out List<Project.TeamUser> team);

		// A null team is treated as no matches.
		if (team == null)
			return UserText.noMatchesMessage;

		if (users.Count == 0)
		{
			if (team.Count > 1)
				return UserText.everyoneOfflineMessage;
			else
				return UserText.nobodyInvitedMessage;
		}

		if (!users.Any(u => !u.isFiltered))
			return UserText.noMatchesMessage;

		return null;
	}

	void LoadedProjectChanged(Project from, Project to)
	{
		ClearUserList();
		// Unsubscribing before subscribing again keeps handlers from being added twice across
		// project switches.
		UnsubscribeFromEvents();

		if (to != null && GlobalObservers.isChangeOperationsEnabled.Value)
		{
			SubscribeToEvents();
			// A connection state with no value counts as disconnected.
			WebConnectionChanged(Web.IsConnected.HasValue && Web.IsConnected.Value);
		}
		else
		{
			RefreshToolbar();
		}
	}

	/// <summary>
	/// Must mirror UnsubscribeFromEvents exactly. A handler added here but not removed there would
	/// fire once more after each project change.
	/// </summary>
	void SubscribeToEvents()
	{
		Web.OnConnectionChanged += WebConnectionChanged;

		Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UserAddedHandler;
		Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UserRemovedHandler;

		Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UserSyncStateChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel += UserChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += UserChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += UserChangedHandler;

		Singleton<NetworkControl>.Instance.Client.OnRoomReadyEstablished += RoomReadyEstablishedHandler;

		ProjectManager.Instance.Prj4_ChangedViewerScene += ChangedViewerSceneHandler;
	}

	void UnsubscribeFromEvents()
	{
		Web.OnConnectionChanged -= WebConnectionChanged;

		Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined -= UserAddedHandler;
		Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved -= UserRemovedHandler;

		Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates -= UserSyncStateChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel -= UserChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap -= UserChangedHandler;
		Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel -= UserChangedHandler;

		Singleton<NetworkControl>.Instance.Client.OnRoomReadyEstablished -= RoomReadyEstablishedHandler;

		ProjectManager.Instance.Prj4_ChangedViewerScene -= ChangedViewerSceneHandler;
	}

	void RoomReadyEstablishedHandler()
	{
		RefreshNoUsersCaption();
	}

	void ChangedViewerSceneHandler()
	{
		users.ForEach(u => u.RefreshState());
	}
}
