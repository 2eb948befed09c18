/*
 * Ties the local user's camera-share session to the interface by reacting to events from the
 * network client and to the progress screen's animation end. Join requests are kept one at a time:
 * a newer request cancels the pending one, and a request that arrives during the progress screen
 * waits for the animation to finish. State changes of the local user drive the bottom panel, the
 * observer screen and a snapshot of the scene's visual operations. That snapshot is taken on
 * entering a share and restored on leaving it. The nested AdminPanelVisibility class combines
 * state, popup and screen flags to decide whether the admin panel is shown.
 */
using amazon.lib.Notifier;
using application.logic;
using aux;
using notifications;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ui.screens;
using UnityEngine;

namespace collaboration
{
	public class CollaborationManager : MonoBehaviour
	{
		public static bool LocalUserIsAdmin => Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master;

		private NetworkUser.CameraShareState currentState;
		private List<VisualOperation> vopsBuffer;
		private NetworkUser lastJoinRequestMaster;
		private bool askConfirmation;

		void Start()
		{
			// Start attaches every handler to the client's events, so none of them fire before
			// this component starts.
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestJoin += ProcessRequestToJoin;
			Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += ProcessLocalUserChangingState;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateAccessibility;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateAccessibility;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UserQuitTheSession;
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += SwapRequest;
			// The toolbar is passed true for every state except Lead.
			Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += (state) => { UpdateMainToolbarAccessibility(state != NetworkUser.CameraShareState.Lead);} ;
			Singleton<ProgressScreenController>.Instance.AnimationFinished += ProgressAnimationFinished;	
			adminPanelVisibility = new AdminPanelVisibility();
		}

		private void SwapRequest(NetworkUser user)
		{
			if (user == null)
				return;
			var local = Singleton<NetworkControl>.Instance.Client.LocalUser;
			var localMaster = local.CameraShare_Master;
			var userMaster = user.CameraShare_Master;
			// The user counts as in session with the local user if the user is the local user's
			// master, or is led by the local user, or both follow the same master.
			var inSessionUser = localMaster == user || (user != null && userMaster != null && local == userMaster) || (user != null && userMaster != null && localMaster == userMaster);
			if(user.CameraShare_SwapRequest && inSessionUser)
				Singleton<iGUICollaborationAdminPanelWindow>.Instance.SetRequestControlStatus(true);

			var notification = Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(user);
			Singleton<NotificationViewer>.Instance.AddNotification(notification);
		}

		private void ProcessRequestToJoin(NetworkUser master)
		{
			if (master == null)
				return;

			// Two or more admins requested me: cancel the last requesting
			if (lastJoinRequestMaster != null)
				Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(lastJoinRequestMaster);

			lastJoinRequestMaster = master;

			DebugConsole.Log("Recieve request to join from: {0} {1}", master.FirstName, master.LastName);

			// Ask when all progress operations are finished
			if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
			{
				askConfirmation = true;
				return;
			}

			AskConfirmationToJoin(master);
		}

		private void ProgressAnimationFinished(bool hasErrors)
		{
			if (!askConfirmation)
				return;
			// Uses the latest stored master, since any earlier deferred request was already
			// cancelled when a newer one came in.
			AskConfirmationToJoin(lastJoinRequestMaster);
			askConfirmation = false;
		}

		void AskConfirmationToJoin(NetworkUser master)
		{
			if (VRManager.VRForced)
				Singleton<VRGUI>.Instance.ShowGuiIfItsHidden(false);

			MessageBoxPopup.Instance.ShowConfirmation(string.Format(UserText.CollaborationRequestTojoin, master.FirstName, master.LastName), (bool ok) =>
			{
				if (ok)
				{
					// Joining needs a loaded scene, so with no project or no scene the request is
					// answered with a cancel even when the user accepts.
					if (LoadedProject.Instance != null && LoadedProject.Instance.IsExistScene())
					{
						Scene3DHelper.LoadTheSceneIfNotLoaded(state => 
						{
							if(state == SceneLoader.StateEnum.Loaded)
								Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);//we have no way of joining without scene (no transform)
						}, true);
					}
					else
						Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
				}
				else
					Singleton<NetworkControl>.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
				// Runs after either answer, so the next request finds nothing left to cancel.
				lastJoinRequestMaster = null;
			});
		}

		void UserQuitTheSession(NetworkUser user)
		{
			// Users whose players are all editors are ignored here and get no quit notification.
			bool editor = IsEditorUser(user);
			if (editor)
				return;
			var userItem = Singleton<CollaborationListOfUsers>.Instance.FindItem(user.UserId);
			// Only users present in the collaboration list produce a notification.
			if (userItem == null)
				return;

			var notification = Singleton<NotificationBuilder>.Instance.BuildUserQuitSessionNotification(user);
			Singleton<NotificationViewer>.Instance.AddNotification(notification);

			// If the user who left was the master the local user was observing, the observer
			// screen is left.
			if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master == user && Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
				Singleton<FeaturesController>.Instance.RevertState();//return to default
		}

		private AdminPanelVisibility adminPanelVisibility;

		/// <summary>
		/// Sets the bottom panel for non-Master states; for Master it is set by
		/// adminPanelVisibility. A Lead with a master is moved to the observer screen with the user
		/// panel. A Lead with no master, or any other state, gets an empty bottom panel.
		/// </summary>
		void ProcessLocalUserChangingState(NetworkUser.CameraShareState state)
		{
			adminPanelVisibility.SetState(state);
			if (state != NetworkUser.CameraShareState.Master)
			{
				if (state == NetworkUser.CameraShareState.Lead)
				{

					if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Master == null)
						Singleton<BottomPanel>.Instance.Child = null; // if observed user become free
					else
					{
						Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
						Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
					}
				}
				else
					Singleton<BottomPanel>.Instance.Child = null;
			}

			if (currentState != state)
			{
				// Entering any share from None takes a snapshot of the current visual operations
				// so they can be put back later.
				if (state != NetworkUser.CameraShareState.None && currentState == NetworkUser.CameraShareState.None)
				{
					vopsBuffer = SceneBuilder.Instance?.TreeModel?.GetVisualOperations();
				}
				else if (state == NetworkUser.CameraShareState.None)
				{
					// Only a Lead returning to None restores the snapshot; a Master or Busy user
					// returning to None just drops it. For example None→Lead→None restores,
					// None→Master→None discards.
					if (currentState == NetworkUser.CameraShareState.Lead)
					{
						if (vopsBuffer != null)
						{
							if (SceneBuilder.Instance?.TreeModel != null)
							{
								WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Restoring VOPs after CameraShare", RestoreVisualOperations);
							}
						}
					}
					else
					{
						vopsBuffer = null;
					}
				}
				// Updated only on a real change, so repeated events with the same state leave the
				// snapshot alone.
				currentState = state;
			}
		}

		/// <summary>
		/// Runs as a queued threading operation; the caller's token is linked to a tree-model token
		/// so cancelling the operation also cancels the restore.
		/// </summary>
		async Task RestoreVisualOperations(CancellationToken cancellationToken)
		{
			TreeModelCancelToken token = HelperV5.CreateAndLinkTreeModelCancelToken(cancellationToken);
			await SceneBuilder.Instance.TreeModel.SetVisualOperationsAsync(vopsBuffer, token, 0d);
			// The buffer is cleared only after the await, so a cancelled or failed restore leaves
			// it set.
			vopsBuffer = null;
		}

		void UpdateAccessibility(NetworkUser user)
		{
			// Only joins and leaves of the local user hide both collaboration panels.
			if (!user.IsLocal)
				return;
			Singleton<iGUICollaborationAdminPanelWindow>.Instance.Visible = false;
			Singleton<iGUICollaborationUserPanelWindow>.Instance.Visible = false;
		}

		void UpdateMainToolbarAccessibility(bool accessible)
		{
		}

		bool ResetUI()
		{
			// Returns false without touching the bottom panel when the screen change to observer
			// is refused.
			if (!Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.OBSERVER_SCREEN))
				return false;

			Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;

			return true;
		}

	

		/// <summary>
		/// Returns true only when the user has at least one player and every player is an editor.
		/// For example {editor, editor} gives true, {editor, viewer} gives false, and no players
		/// gives false.
		/// </summary>
		public bool IsEditorUser(NetworkUser user)
		{
			bool editor = false;
			bool viewer = false;

			foreach (EvvirelPlayer player in user.evvirelPlayers.Values)
			{
				if (player.IsEditor)
					editor = true;
				else
					viewer = true;
			}

			if (editor)
			{
				if (viewer)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Shows the admin panel only while the local state is Master, no popup is visible and the
		/// current screen is not a sheet screen. Every input change calls Refresh. In other states
		/// Refresh leaves the bottom panel to ProcessLocalUserChangingState.
		/// </summary>
		private class AdminPanelVisibility
		{
			private NetworkUser.CameraShareState state;
			private bool hasVisiblePopup;
			private bool doesCurrentScreenBelongTo2D;

			public AdminPanelVisibility()
			{
				// Registers the handler for the shared popup flag so that popup changes also call
				// Refresh.
				TypeHelper.SetHandlerAndRefresh<bool>(iGUIHelper.hasVisiblePopup, HasVisiblePopupChangedValueHandler);
				Singleton<FeaturesController>.Instance.CurrentStateChanged += FeaturesControllerStateChangeHandler;
				// Reads the current screen once at construction, because the state-changed event
				// reports only later changes.
				doesCurrentScreenBelongTo2D = Is2DScreen(Singleton<FeaturesController>.Instance.CurrentState);
				Refresh();
			}

			public void SetState(NetworkUser.CameraShareState state)
			{
				this.state = state;
				Refresh();
			}

			private void HasVisiblePopupChangedValueHandler(bool value)
			{
				hasVisiblePopup = value;
				Refresh();
			}

			private void FeaturesControllerStateChangeHandler(ScreensEnum from, ScreensEnum to)
			{
				doesCurrentScreenBelongTo2D = Is2DScreen(to);
				Refresh();
			}

			private void Refresh()
			{
				if (state == NetworkUser.CameraShareState.Master)
				{
					if (!hasVisiblePopup && !doesCurrentScreenBelongTo2D)
						Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationAdminPanelWindow>.Instance;
					else
						Singleton<BottomPanel>.Instance.Child = null;
				}
			}

			private bool Is2DScreen(ScreensEnum screen)
			{
				// The sheet full view and the sheets gallery are the screens counted as 2D.
				return screen == ScreensEnum.SHEET_FULLVIEW_SCREEN || screen == ScreensEnum.SHEETS_GALLERY_SCREEN;
			}
		}
	}
}
