/*
 * Creates CollaborationUserElement2 rows from userPrefab for remote users and tracks whether the
 * list needs rebuilding. Dirty starts true and is set true again by project load and unload and by
 * user join and leave events; only a completed BuildList pass clears it, and DirtyChanged fires
 * only when the value really changes. Users added one at a time through AddUser are remembered
 * until the next sync event, which checks their state then. Each row added through AddUser also
 * raises a notification when its user moves from Free into another session.
 */
using System.Collections.Generic;
using amazon.lib.Notifier;
using ralveto;
using System;
using System.Collections;
using input2;
using UnityEngine;
using aux;
using ui.common;
using ui.screens;

namespace collaboration
{
    public class ListOfUsersBuilder : MonoBehaviour
    {

        public event Action<bool> DirtyChanged;
        /// <summary>
        /// Users added through AddUser since the last sync; OnNetworkUserSyncStates empties the
        /// list, so each user is checked once.
        /// </summary>
        List<NetworkUser> listOfAddedUsersForNotificationSending = new List<NetworkUser>();

        public GameObject userPrefab;
        bool _dirty = true;
        
        public bool Dirty
        {
            get { return _dirty; }
            private set 
            {
                if (_dirty == value) return;
                _dirty = value; 
                
                if (DirtyChanged != null)
                    DirtyChanged(_dirty);
            }
        }			
		
		void Awake ()
		{
            Singleton<ProjectOpener>.Instance.AfterLoad += (project, willLoad3d) => Dirty = true;
            LoadedProject.OnProjectWillUnloaded += (project, onApplicatioQuit) => Dirty = true;

            Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += user => Dirty = true;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += user => Dirty = true;
            Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += OnNetworkUserSyncStates;
		}
		
		void OnNetworkUserSyncStates() {
			foreach (NetworkUser user in listOfAddedUsersForNotificationSending) {
				// Only users whose camera-share state is Free at sync time are passed to
				// IsEditorUser.
				if(user.CameraShare_State == NetworkUser.CameraShareState.Free) {
				    
                    //also shows a notification when becoming Admin (Free)
				    Singleton<CollaborationManager>.Instance.IsEditorUser(user); //Show CollaborationNotification if needed
				}
			}
			
			listOfAddedUsersForNotificationSending.Clear();
		}


        public bool AddUser(NetworkUser user, Action<CollaborationUserElement2> actionOnTheItem)
        {
            // Null users, the local user and a null callback are rejected, and false tells the
            // caller that no row was made.
            if (user == null || user.IsLocal || actionOnTheItem == null) return false;

            var item = CreateItem<CollaborationUserElement2>(userPrefab);
            if (null == item) return false;
			
			// The handler is attached before Initialize, so a state change raised while the row
			// initializes also reaches SendNotification.
			item.StateChanged += SendNotification;

            item.Initialize(user);
			
			listOfAddedUsersForNotificationSending.Add(user);
			actionOnTheItem(item);
			
            return true;
        }
		
		void SendNotification(CollaborationUserElement2.StateEnum previousState, CollaborationUserElement2.StateEnum state, NetworkUser user) {
			// A notification needs all three: the user is Buzy, the row was Free, and the new row
			// state is one of the three other-session states.
			if(user.CameraShare_State != NetworkUser.CameraShareState.Buzy) return;

			if(previousState != CollaborationUserElement2.StateEnum.Free) return;
			
			if(
				state == CollaborationUserElement2.StateEnum.AnotherSessionAdminFree ||
				state == CollaborationUserElement2.StateEnum.AnotherSessionUser ||
				state == CollaborationUserElement2.StateEnum.AnotherSessionAdminBuzy
			) {
				NotificationModel notification = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(user);
				Singleton<notifications.NotificationViewer>.Instance.AddNotification(notification);
			}
		}

        public IEnumerator BuildList(Action<CollaborationUserElement2> actionOnTheItem, Action finishAction)
        {
            // Returns without building unless the list is dirty, so a clean list keeps its rows.
            if (actionOnTheItem == null || !Dirty) yield break;

            // A room is only read when the client exists and reports ready; otherwise nothing is
            // built and Dirty stays true.
            EvvirelRoom room = (Singleton<NetworkControl>.Instance.Client != null && Singleton<NetworkControl>.Instance.Client.IsReady) ? Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom : null;
            if (room == null) yield break;

            DebugConsole.Log("There are {0} users connected to project: {1}", room.Users.Count, room.Name);

            ActivateProgressIndicator();
            foreach ( KeyValuePair< string, NetworkUser > user in room.Users )
            {
                // Users with a null entry, the local user and users for whom IsEditorUser returns
                // true get no row.
                if ( user.Value != null
                     && !user.Value.IsLocal
                     && !Singleton<CollaborationManager>.Instance.IsEditorUser( user.Value ) )
                {
                    GameObject original = userPrefab;
                    CollaborationUserElement2 item = CreateItem<CollaborationUserElement2>(original);
                    if (null == item) continue;
                    item.Initialize( user.Value );
                    actionOnTheItem( item );
                }
            }

            // finishAction runs once after all rows have been handed over, and Dirty is cleared
            // only after that full pass.
            if ( finishAction != null ) finishAction();

            Dirty = false;
            DeactivateProgressIndicator();
        }

        private T CreateItem<T>(GameObject original) where T : Component
        {
            var go = Instantiate(original);
            // Returns null when instantiation gives nothing or the prefab has no T component; both
            // callers skip such items.
            return go == null ? null : go.GetComponent<T>();
        }

        void ActivateProgressIndicator()
        {
            Singleton<BottomToolbarProgress>.Instance.ToggleCameraShareProgress(true);
        }

        void DeactivateProgressIndicator()
        {
            Singleton<BottomToolbarProgress>.Instance.ToggleCameraShareProgress(false);
        }
    }
}
