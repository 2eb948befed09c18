/*
 * Runs a modal profile screen with three tabs (profile, password, integrations) and repaints only
 * the current tab, deferring the work to the next Update in which the screen's holder is visible.
 * The nested Controller listens to FeaturesController state changes and minimizes the screen when
 * the app leaves the modal-screen state for a non-modal one. While the screen is shown, Trace
 * errors and warnings go to the current tab. The global state is set to MODAL_SCREEN on appear and
 * reverted on disappear if it is still modal. Restoring the screen while RevisionControl needs
 * authorization opens the sign-in view instead.
 */
#region

using amazon.lib;
using application.logic;
using aux;

#endregion

namespace ui.screens
{
	public class ProfileScreen : ui.common.Screen
	{
		public sealed class Controller
		{
			public static ProfileScreen.Controller Instance
			{
				get
				{
					return LSingleton<ProfileScreen.Controller>.Instance;
				}
			}
			public Controller()
			{
				Singleton<FeaturesController>.Instance.CurrentStateChanged += new System.Action<ScreensEnum, ScreensEnum>(this.ProcessStateChanging);
			}
			~Controller()
			{
				if (Singleton<FeaturesController>.Instance != null)
				{
					Singleton<FeaturesController>.Instance.CurrentStateChanged -= new System.Action<ScreensEnum, ScreensEnum>(this.ProcessStateChanging);
				}
			}
			/// <summary>
			/// Moves into message boxes, modal boxes or modal screens are ignored, and nothing
			/// happens before the ProfileScreen singleton exists; otherwise leaving MODAL_SCREEN
			/// minimizes the screen.
			/// </summary>
			private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
			{
				switch (to)
				{
				case ScreensEnum.MEASSAGE_BOX:
				case ScreensEnum.MODAL_BOX:
				case ScreensEnum.MODAL_SCREEN:
					return;
				}
				if (!Singleton<ProfileScreen>.IsInstantiated())
				{
					return;
				}
				if (from == ScreensEnum.MODAL_SCREEN)
				{
					Singleton<ProfileScreen>.Instance.Minimized = true;
				}
			}
		}

		[UnityEngine.SerializeField]
		private ProfileAnimator animator;

		[UnityEngine.SerializeField]
		private ui.common.Element close;

		[UnityEngine.SerializeField]
		private ProfileTabController profileTabController;

		[UnityEngine.SerializeField]
		private PasswordTabController passwordTabController;

		[UnityEngine.SerializeField]
		private IntegrationsTabController integrationsTabController;

		private bool _needToBeRepainted;

		/// <summary>
		/// Minimized is stored as OriginalState, and setting the current value does nothing. A
		/// restore (false) while authorization is needed shows sign-in and leaves the screen
		/// minimized.
		/// </summary>
		public override bool Minimized
		{
			get
			{
				return this.OriginalState;
			}
			set
			{
				if (this.OriginalState == value)
				{
					return;
				}
				if (Singleton<RevisionControl>.Instance.NeedAuthorization && !value)
				{
					LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
					return;
				}
				this.OriginalState = value;
			}
		}
		protected override void Awake()
		{
			base.Awake();
			this.close.clickCallback += new System.Action(this.Close);
		}
		/// <summary>
		/// Tab controllers are initialized here, after Awake has wired the close button. Tab
		/// switches and connection changes only raise the repaint flag, so several events in one
		/// frame cost one repaint.
		/// </summary>
		protected override void Start()
		{
			base.Start();
			this.profileTabController.Initialize(base.Holder);
			this.passwordTabController.Initialize();
			this.integrationsTabController.Initialize(base.Holder);
			this.animator.OnCurrentTabWasChanged += new System.Action(this.FireRepaintRequest);
			amazon.lib.Web.OnConnectionChanged += delegate(bool connected)
			{
				this.FireRepaintRequest();
			};
		}
		/// <summary>
		/// Both error and warning traces reach ReceiveError only while the screen is shown;
		/// ViewWillDisappear removes the same two handlers.
		/// </summary>
		protected override void ViewWillAppear()
		{
			Trace.ErrorReceiver += new System.Action<string, string>(this.ReceiveError);
			Trace.WarningReceiver += new System.Action<string, string>(this.ReceiveError);
			this.UpdateUserInfo();
			this.FireRepaintRequest();
		}
		protected override void ViewDidAppear()
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MODAL_SCREEN;
		}
		/// <summary>
		/// Tab messages are cleared so they don't reappear on the next open. The state is reverted
		/// only if it is still MODAL_SCREEN, so a state another screen set in the meantime is kept.
		/// </summary>
		protected override void ViewWillDisappear()
		{
			Trace.ErrorReceiver -= new System.Action<string, string>(this.ReceiveError);
			Trace.WarningReceiver -= new System.Action<string, string>(this.ReceiveError);
			this.ResetMessages();
			if (FeaturesController.Instance.CurrentState == ScreensEnum.MODAL_SCREEN)
			{
				FeaturesController.Instance.RevertState();
			}
		}
		/// <summary>
		/// Messages that arrive while the integrations tab is current are dropped.
		/// </summary>
		private void ReceiveError(string message, string title)
		{
			if (this.animator.CurrentTab == ProfileAnimator.Tabs.PROFILE)
			{
				this.profileTabController.SetProfileError(message);
				return;
			}
			if (this.animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD)
			{
				this.passwordTabController.ErrorMessage = message;
			}
		}
		private void ReceiveConfirmation(string message, string okTitle, string cancelTitle, System.Action<bool> action)
		{
			UnityEngine.Debug.LogError("confirmation is not supported");
		}
		private void ReceiveDecision(@async.UserDecisionEnum decision)
		{
			UnityEngine.Debug.LogError("receive decision is not supported");
		}
		private void FireRepaintRequest()
		{
			this._needToBeRepainted = true;
		}
		/// <summary>
		/// The flag stays set while the holder is hidden, so a request made then is painted on the
		/// first visible frame.
		/// </summary>
		private void Update()
		{
			if (!iGUIHelper.IsVisible(base.Holder))
			{
				return;
			}
			if (this._needToBeRepainted)
			{
				this.Repaint();
				this._needToBeRepainted = false;
			}
		}
		private void Repaint()
		{
			this.close.enabled = true;
			if (this.animator.CurrentTab == ProfileAnimator.Tabs.PROFILE)
			{
				this.profileTabController.Refresh();
				return;
			}
			if (this.animator.CurrentTab == ProfileAnimator.Tabs.PASSWORD)
			{
				this.passwordTabController.Repaint();
				return;
			}
			if (this.animator.CurrentTab == ProfileAnimator.Tabs.INTEGRATIONS)
			{
				this.integrationsTabController.Repaint();
			}
		}
		private void ResetMessages()
		{
			this.profileTabController.ResetMessage();
			this.passwordTabController.ResetMessage();
			this.integrationsTabController.ResetMessage();
		}
		private void Close()
		{
			this.Minimized = true;
		}
		/// <summary>
		/// UserInfo is cleared before the request so the password tab shows no stale user while it
		/// waits. The completion stores the data only on Result.OK and null otherwise.
		/// </summary>
		private void UpdateUserInfo()
		{
			System.Action<ResultInfo, amazon.lib.RevisionControl.UserDataInfo> completion = delegate(ResultInfo result, amazon.lib.RevisionControl.UserDataInfo userInfo)
			{
				this.passwordTabController.UserInfo = ((result.res == Result.OK) ? userInfo : null);
			};
			this.passwordTabController.UserInfo = null;
			amazon.lib.RevisionControl.RequestUserData(completion);
		}
	}
}
