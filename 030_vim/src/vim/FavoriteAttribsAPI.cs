/*
 * Raises add, change, delete, reorder and sync notifications for favorite attributes, and looks up
 * loaded ones by GUID. Every raise helper first checks the owning MarkerAPI's enable_events flag
 * and whether any handler is subscribed. It then calls the handlers inside a try block, so an
 * exception from a subscriber is only logged and never reaches the caller. GetLoaded reads map by
 * GUID and gives null while no project is open.
 */
#define USE_POOL_VARIABLE

using LitJson;
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class MarkerAPI
    {
        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        public partial class FavoriteAttribsAPI
        {
            /// <summary>
            /// Back reference to the owning MarkerAPI; its enable_events and projectReference gate
            /// the helpers below.
            /// </summary>
            MarkerAPI THIS;
            //==============================================================================
            //==============================================================================
            #region === Events Implementation ===

            //---------------------------------------------
            //---------------------------------------------
            public event Action OnSynced;
            //---------------------------------------------
            //---------------------------------------------
            public event Action<List<FavoriteAttrib>> OnAdded;
            //---------------------------------------------
            //---------------------------------------------
            public event Action<List<FavoriteAttrib>> OnDeleted;
            //---------------------------------------------
            //---------------------------------------------
            public event Action<List<FavoriteAttrib>> OnChanged;

            //---------------------------------------------
            /// <summary>
            /// exec OnReorder event
            /// </summary>
            public event Action OnReordered;
            //---------------------------------------------
            //---------------------------------------------
            void sendSynced()
            {
                // When events are disabled the notification is dropped, not queued for later.
                if (!THIS.enable_events) return;
                if (OnSynced == null) return;

                // In a multicast delegate, a throwing handler stops the handlers after it in the
                // invocation list; the exception is then logged here.
                try
                {
                    OnSynced();
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("{0}", e.ToString());
                }

            }
            //---------------------------------------------
            //---------------------------------------------
            void sendEvent(FavoriteAttribOperation.Code code, List<FavoriteAttrib> list)
            {
                //---------------------------------------------
                // send event
                //---------------------------------------------
                Action<List<FavoriteAttrib>> OnEvent = OnAdded;
                // Picks the event from the code: Edit goes to OnChanged, Delete to OnDeleted, and
                // any other code, Add included, falls back to OnAdded.
                if (code == FavoriteAttribOperation.Code.Edit) OnEvent = OnChanged;
                else if (code == FavoriteAttribOperation.Code.Delete) OnEvent = OnDeleted;

                // The enable and subscriber checks come after the selection, so they test the
                // chosen event only.
                if (!THIS.enable_events) return;
                if (OnEvent == null) return;

                try
                {
                    OnEvent(list);
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("{0}", e.ToString());
                }
            }
            //---------------------------------------------
            //---------------------------------------------
            void sendEventReorder()
            {
                if (!THIS.enable_events) return;
                if (OnReordered == null) return;

                try
                {
                    OnReordered();
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("{0}", e.ToString());
                }
            }
            #endregion

            //---------------------------------------------
            ///<summary>get loaded favorite attrib</summary>
            //---------------------------------------------
            public FavoriteAttrib GetLoaded(Guid GUID)
            {
                // With no project open, null is returned without consulting map.
                if (THIS.projectReference == null) return null;
                FavoriteAttrib res;
                // TryGetValue leaves res null when the GUID is not loaded, so a miss also returns
                // null.
                map.TryGetValue(GUID, out res);
                return res;
            }
            #region === Operations ===
            
            bool syncList_execute;
            bool syncList_executed;
            List<FavoriteAttribOperation> cacheOpInExecSyncList;

            FavoriteAttribOperation upload_op;

            #endregion
        }

    }
}
