/*
 * Presents one network user as a row in a drawable list. It derives the row's state from the
 * camera-share states of that user and the local user, and turns that state into a text colour, a
 * border colour, a caption and one action button. The results are cached in fields, so a view
 * spawned later by Create starts from the same look. Create and Release attach and detach a pooled
 * view; the presenter's own events stay in place across them. A coroutine started through the
 * context fetches account info, which replaces the names and may download an avatar.
 */
using amazon.lib.Notifier;
using aux;
using System;
using System.Collections;
using ui6;
using UnityEngine;
using vim;
using State = collaboration.CollaborationUserElement5Presenter.StateEnum;
using Color = UnityEngine.Color;

namespace collaboration
{
	public class CollaborationUserElement5Presenter : IDrawableCustomHeight
	{
		public struct Context
		{
			public CollaborationUserElement5View ViewPrefab;
			/// <summary>
			/// Supplied by the owner so the presenter, which is not a MonoBehaviour, can run
			/// coroutines.
			/// </summary>
			public Func<IEnumerator, Coroutine> StartCoroutine;
		}

		public enum StateEnum
		{
			Unknown,
			/// <summary>Somebody controlling her scene or locked observer screen</summary>
			Buzy,
			Free,
			IsRequestingToJoin,
			/// <summary>Another session is present: free admin</summary>
			AnotherSessionAdminFree,
			/// <summary>Another session is present: busy admin</summary>
			AnotherSessionAdminBuzy,
			/// <summary>Another session is present: user</summary>
			AnotherSessionUser,
			/// <summary>CS admin</summary>
			TheSameSessionAdmin,
			/// <summary>CS user</summary>
			TheSameSessionUser,
			HaveSentRequestToSwap
		}

		// PUBLIC DATA

		public event Action OnInviteButtonClicked;
		public event Action OnGiveControlButtonClicked;
		public event Action OnJoinButtonClicked;
		public event Action<StateEnum, StateEnum, NetworkUser> StateChanged;

		public string Id;
		/// <summary>
		/// PERSON = Player
		/// </summary>
		public NetworkUser Person
		{
			get;
			private set;
		}

		public StateEnum State
		{
			get
			{
				return _state;
			}
			set
			{
				// StateChanged receives the old state, the new state and the user before the field
				// is updated, and UpdateUI then runs with the new state.
				if (_state == value)
					return;
				if (StateChanged != null)
					StateChanged(_state, value, Person);
				_state = value;
				UpdateUI();
			}
		}

		// PRIVATE DATA

		private StateEnum _state = State.Unknown;

		public string FirstName;
		public string LastName;

		private Coroutine getUserInfoCoroutine;
		private bool isConnectingOrRequesting;
		private string secondLineCaption;
		private Context context;
		private CollaborationUserElement5View view;
		private Texture rawAvatarTexture;
		private Color borderColor;
		private Color textColor;
		private CollaborationUserElement5View.eButtonContentState buttonState;

		private static NetworkUser localUser => aux.Singleton<NetworkControl>.Instance.Client.LocalUser;
		private static NetworkUser localUserMaster => localUser.CameraShare_Master;
		private NetworkUser personMaster => Person.CameraShare_Master;

		public bool IsViewExist => view != null;

		public float height => 48f;


		// INIT

		public CollaborationUserElement5Presenter(Context context, amazon.lib.Notifier.NetworkUser user)
		{
			this.context = context;
			Person = user;
			// With a null user, Id keeps its previous value.
			Id = user != null ? user.UserId : Id;

			State = DetermineState();
			// Called explicitly because the setter skips UpdateUI when the derived state equals
			// the initial Unknown.
			UpdateUI();
		}

		public void Dispose()
		{
			if (rawAvatarTexture != null)
			{
				rawAvatarTexture.UnUse();
				rawAvatarTexture = null;
			}
		}

		// DRAWABLE OBJECT

		public void Create(Transform parent)
		{
			if (view == null)
			{
				// Spawns once; the cached caption, colours, button state and avatar are applied to
				// the fresh view.
				view = context.ViewPrefab.Spawn(parent);
				RefreshCaption();
				view.SetBorderColor(borderColor);
				view.SetTextColor(textColor);
				view.SetButtonContentState(buttonState);
				if (rawAvatarTexture == null)
					view.SetAvatar(Singleton<SerializedDataHolder>.Instance.CSDefaultAvatar);
				else
					view.SetAvatar(rawAvatarTexture);
				SubscribeToEvents();
			}
		}

		public void SetPosition(float x, float y)
		{
			if (view != null)
				view.SetPosition(x, y);
		}

		public void Release()
		{
			if (view != null)
			{
				// Handlers are detached before the view goes back to the pool, so a reused view
				// does not call into this presenter.
				UnsubscribeFromEvents();
				view.Recycle(true);
				view = null;
			}
		}

		public void RefreshState()
		{
			State = DetermineState();
		}

		public bool isFiltered { get; set; }

		// CONTROLLER

		void SubscribeToEvents()
		{
			if (view != null)
			{
				view.OnInviteButtonClicked += InviteButtonClickHandler;
				view.OnJoinButtonClicked += JoinButtonClickHandler;
				view.OnGiveControlButtonClicked += GiveControlButtonClickHandler;
			}
		}

		void UnsubscribeFromEvents()
		{
			if (view != null)
			{
				view.OnInviteButtonClicked -= InviteButtonClickHandler;
				view.OnJoinButtonClicked -= JoinButtonClickHandler;
				view.OnGiveControlButtonClicked -= GiveControlButtonClickHandler;
			}
		}
		StateEnum DetermineState()
		{
			if (Person == null)
				return State.Unknown;
			// Without a loaded project scene every user is Unknown, which maps to no button.
			if (LoadedProject.Instance == null || !LoadedProject.Instance.IsExistScene())
				return State.Unknown;
			switch (Person.CameraShare_State)
			{
				case NetworkUser.CameraShareState.None:
					// A free user is shown as free, or as requesting to join when there are
					// pending requests, only while the local user is Master or not sharing. For
					// example, JoinRequests 2 with a Master local user gives IsRequestingToJoin; a
					// Lead local user always sees Buzy.
					if (localUser.CameraShare_State == NetworkUser.CameraShareState.Master
						|| localUser.CameraShare_State == NetworkUser.CameraShareState.None)
						return Person.CameraShare_JoinRequests > 0 ? State.IsRequestingToJoin : State.Free;
					return State.Buzy;
				case NetworkUser.CameraShareState.Busy: return State.Buzy;
				case NetworkUser.CameraShareState.Master:
					// A master is the same-session admin when the local user follows them;
					// otherwise the label depends on whether the local user is itself a master.
					if (Person == localUserMaster) return State.TheSameSessionAdmin;
					if (localUser.CameraShare_State == NetworkUser.CameraShareState.Master) return State.AnotherSessionAdminBuzy;
					return State.AnotherSessionAdminFree;
				case NetworkUser.CameraShareState.Lead:
					// A Lead belongs to another session unless led by the local user or by the
					// local user's master.
					if (personMaster != localUser && personMaster != localUserMaster)
						return State.AnotherSessionUser;
					return Person.CameraShare_SwapRequest ? State.HaveSentRequestToSwap : State.TheSameSessionUser;
				default:
					return State.Unknown;
			}
		}

		void UpdateUI()
		{
			textColor = Singleton<SerializedDataHolder>.Instance.CSDefaultTextColor;

			isConnectingOrRequesting = false;
			secondLineCaption = string.Empty;

			// Same three session tests as in CollaborationManager.SwapRequest: the user is the
			// local user's master, is led by the local user, or shares a master with them.
			var inSameSession = localUserMaster == Person 
								|| (Person != null && personMaster != null && localUser == personMaster)
								|| (Person != null && personMaster != null && localUserMaster == personMaster);
			if (Person != null)
			{
				if (Person.CameraShare_SwapRequest && inSameSession)
					textColor = Singleton<SerializedDataHolder>.Instance.CSSendRequestToSwap;
				isConnectingOrRequesting = Person.CameraShare_SwapRequest && inSameSession || State == State.IsRequestingToJoin;
				// The second line is always prepared, but RefreshCaption shows it only when
				// isConnectingOrRequesting is set.
				secondLineCaption = string.Format(State == State.IsRequestingToJoin ? UserText.CameraShare_Connecting : UserText.CameraShare_RequestingControl);
			}
			SetUserName(Person);

			UpdateCollaborationStatusBorderColor();

			RefreshButtonState();

			if (view != null)
				view.SetTextColor(textColor);

			// At most one info request runs; the callback clears the handle so a later UpdateUI
			// can fetch again.
			if (getUserInfoCoroutine != null)
				return;

			IEnumerator cor = Singleton<services.AccountController>.Instance.GetUserInfo(Person != null ? Person.UserId : string.Empty, (UserInfo info) =>
			{
				RefreshUI(info);
				getUserInfoCoroutine = null;
			});
			getUserInfoCoroutine = context.StartCoroutine.Invoke(cor);
		}

		private void RefreshUI(UserInfo info)
		{
			if (view != null)
			{
				// The default avatar is put back first, so a user without an avatar URL loses any
				// earlier picture on the view.
				view.SetAvatar(Singleton<SerializedDataHolder>.Instance.CSDefaultAvatar);
			}
			SetUserName(info);
			if (info != null && !string.IsNullOrEmpty(info.AvatarUrl))
			{
				ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (rawTexture) =>
				{
					// The texture is kept even with no view, so Create can apply it and Dispose
					// can release it.
					rawAvatarTexture = rawTexture;
					if (view != null)
						view.SetAvatar(rawAvatarTexture);
				});
			}
		}

		private void SetUserName(NetworkUser user)
		{
			if (Person != null)
			{
				FirstName = Person.FirstName;
				LastName = Person.LastName;
			}
			else
			{
				FirstName = string.Empty;
				LastName = string.Empty;
			}
			RefreshCaption();
		}

		private void SetUserName(UserInfo info)
		{
			if (info != null)
			{
				FirstName = info.FirstName;
				LastName = info.LastName;
			}
			else
			{
				FirstName = string.Empty;
				LastName = string.Empty;
			}
			RefreshCaption();
		}

		void UpdateCollaborationStatusBorderColor()
		{
			var color = Singleton<SerializedDataHolder>.Instance.CSDefaultColor;
			// The same-session colour uses a fresh DetermineState, while the swap colour uses the
			// stored State and overrides it.
			if (DetermineState() == State.TheSameSessionUser)
				color = Singleton<SerializedDataHolder>.Instance.CSSameSessionColor;
			else if (DetermineState() == State.TheSameSessionAdmin)
				color = Singleton<SerializedDataHolder>.Instance.CSSameSessionColor;

			if (State == State.HaveSentRequestToSwap)
				color = Singleton<SerializedDataHolder>.Instance.CSSendRequestToSwap;
			borderColor = color;

			if (view != null)
				view.SetBorderColor(borderColor);
		}

		void RefreshButtonState()
		{
			switch (State)
			{
				case State.Free:
					buttonState = CollaborationUserElement5View.eButtonContentState.Invite;
					break;
				case State.HaveSentRequestToSwap:
					buttonState = CollaborationUserElement5View.eButtonContentState.GiveControl;
					break;
				case State.IsRequestingToJoin:
					buttonState = CollaborationUserElement5View.eButtonContentState.Loading;
					break;
				case State.AnotherSessionAdminFree:
				case State.AnotherSessionUser:
					buttonState = CollaborationUserElement5View.eButtonContentState.Join;
					break;

				default:
					buttonState = CollaborationUserElement5View.eButtonContentState.None;
					break;
			}
			// Unity's object bool test also treats a destroyed view as absent.
			if (view)
				view.SetButtonContentState(buttonState);
		}

		void RefreshCaption()
		{
			if (view == null)
				return;
			// While connecting or requesting, the full name sits on the first line and the status
			// on the second; otherwise first and last name take one line each.
			if (isConnectingOrRequesting)
				view.SetCaption(FirstName + " " + LastName, secondLineCaption);
			else
				view.SetCaption(FirstName, LastName);
		}

		// VIEW

		void InviteButtonClickHandler()
		{
			// The view handlers forward to the presenter's events, so listeners stay attached
			// across view spawns and releases.
			OnInviteButtonClicked?.Invoke();
		}

		void JoinButtonClickHandler()
		{
			OnJoinButtonClicked?.Invoke();
		}

		void GiveControlButtonClickHandler()
		{
			OnGiveControlButtonClicked?.Invoke();
		}
	}
}
