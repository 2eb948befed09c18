/*
 * Represents the share peer and handles its RPC actions. Online notices and clock offsets are
 * decoded and passed on. Lock-host messages keep a table of which peer holds each project folder
 * on each host: rpcActionLockHost writes it, and GetLockHost and IsLockHost read it, all under a
 * lock on mapLockHost. Callers learn of changes through eventOnOnline and eventOnLockHost.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace DorviLin
{
    public class AppShareMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// RPC method names as sent over the wire; several property names differ from their string
        /// values, so match on the strings.
        /// </summary>
        public static class RpcMethods
        {
            public const string rpcRequestLaunchCad = "rpcRequestLaunchCad";
            public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
            public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
            public const string LockProject = "rpcLockHostProject";
            public const string LaunchViewer = "rpcRequestLaunchViewer";
        }

        public Action<MsgOnline> eventOnOnline = null;
        public Action<string, string, int> eventOnLockHost = null;

        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            var msg = MsgOnline.Deserialize(data);

            if(eventOnOnline != null)
            {
                eventOnOnline(msg);
            }
        }

        public void rpcActionClockOffset(AppCommon from, byte[] data)
        {
            ralveto.Utils.LocalClockOffset = MsgClockOffset.Deserialize(data).offset;
        }

        //[string, string] -> int
        Dictionary<string, Dictionary<string, int>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
          
        /// <summary>
        /// Returns the peer id holding the folder on that host, or -1 when either the host or the
        /// folder is unknown; host ids must match exactly.
        /// </summary>
        public int GetLockHost(string lockHostId, string folder)
        {
            lock (mapLockHost)
            {
                Dictionary<string, int> mapProject;
                if (!mapLockHost.TryGetValue(lockHostId, out mapProject))
                {
                    return -1;
                }

                // Folders are stored in the case they were sent and compared ignoring case.
                folder = folder.ToLowerInvariant();
                int peer_id;
                if (!mapProject.TryGetValue(folder, out peer_id))
                {
                    return -1;
                }

                return peer_id;
            }
        }
        public bool IsLockHost(string lockHostId, string folder)
        {
            // Stored peer ids are never negative, so -1 from GetLockHost means no holder.
            return GetLockHost(lockHostId, folder) >= 0;
        }

        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            // The message carries the peer id as its int and the host id and folder as the first
            // two strings.
            var msg = MsgArg.Deserialize(data);
            var peer_id = msg.asInt.val;
            var hostId = msg.asStrings.list[0];
            var projectFolder = msg.asStrings.list[1];

            lock (mapLockHost)
            {
                Dictionary<string, int> mapProject;
                // The inner map is created even when the message only removes a folder.
                if (!mapLockHost.TryGetValue(hostId, out mapProject))
                {
                    mapProject = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    mapLockHost.Add(hostId, mapProject);
                }

                // A peer id of 0 or more sets or replaces the holder; a negative one, e.g. -1,
                // removes the folder.
                if(peer_id >= 0)
                {
                    if (mapProject.ContainsKey(projectFolder))
                    {
                        mapProject[projectFolder] = peer_id;
                    }
                    else
                    {
                        mapProject.Add(projectFolder, peer_id);
                    }
                }
                else 
                {
                    if (mapProject.ContainsKey(projectFolder))
                    {
                        mapProject.Remove(projectFolder);
                    }
                }
            }

            // The event runs outside the lock and receives the values as they arrived.
            if (eventOnLockHost != null)
            {
                eventOnLockHost(hostId, projectFolder, peer_id);
            }
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }

        public AppShareMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
