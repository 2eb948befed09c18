/*
 * Represents remote peer apps locally. The share mirror decodes RPC actions from the share host:
 * online events go to eventOnOnline and clock offsets to ralveto.Utils. Lock-host updates go into
 * a locked table of lock host id, lower-cased folder and peer id, which GetLockHost and IsLockHost
 * read. The viewer mirror decodes MsgViewer messages into its project fields and window handle.
 * When it is the CAD master's linked viewer, it pushes project and positioning changes to that
 * master.
 */
using System;
using System.Collections.Generic;
using vim;
using ralveto;
using amazon.lib;
using SilentOrbit.ProtocolBuffers;
using System.IO.Compression;

namespace DorviLin {
	public class AppMirrorClient : AppClient {
		public virtual void OnStart() {
		}

		public virtual void OnEnd() {
		}

		public AppMirrorClient(int peer_id, AppConfig config) :
		  base(peer_id, config) {
		}
	}

	public partial class AppShareMirrorClient : AppMirrorClient {
		/// <summary>
		/// RPC method names. Several constant names differ from their string values, so search by
		/// the string value.
		/// </summary>
		public static class RpcMethods
		{
			public const string	rpcRequestLaunchCad = "rpcRequestLaunchCad";
			public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
			public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
			public const string LockProject = "rpcLockHostProject";
			public const string LaunchViewer = "rpcRequestLaunchViewer";
		}

		public Action<MsgOnline> eventOnOnline;
		public Action<string, string, int> eventOnLockHost;

		public void rpcActionOnline(AppCommon from, byte[] data)
		{
			var msg = MsgOnline.Deserialize(data);

			if (eventOnOnline != null)
				eventOnOnline(msg);
		}

		public void rpcActionClockOffset(AppCommon from, byte[] data)
		{
			MsgClockOffset msg = MsgClockOffset.Deserialize(data);
			// Stored in a static on ralveto.Utils, so the last offset received replaces any
			// earlier one.
			ralveto.Utils.LocalClockOffset = msg.offset;
		}

		/// <summary>
		/// Maps lockHostId to lower-cased folder to peer id. Only peer ids of 0 or more are stored,
		/// and locking the outer dictionary guards both lookups and updates.
		/// </summary>
		Dictionary<string, Dictionary<string, int>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
		/// <summary>
		/// Returns -1 when either the host id or the folder is unknown. Example: after peer 3 locks
		/// "Proj/A" under host h1, GetLockHost("h1", "proj/a") returns 3.
		/// </summary>
		public int GetLockHost(string lockHostId, string folder)
		{
			lock (mapLockHost)
			{
				Dictionary<string, int> lockPaths;
				if (!mapLockHost.TryGetValue(lockHostId, out lockPaths))
					return -1;

				// Folders are stored and looked up lower-cased, so matching ignores case.
				folder = folder.ToLowerInvariant();
				int peer_id;
				if (!lockPaths.TryGetValue(folder, out peer_id))
					return -1;
				return peer_id;
			}
		}
		public bool IsLockHost(string lockHostId, string folder)
		{
			return (GetLockHost(lockHostId, folder) >= 0);
		}

		/// <summary>
		/// Asks the share host to run the IFC exporter at exporterPath with args (MsgArgs: the path,
		/// then the serialized ArgsExportIFC); done gets true when the host reports the export done.
		/// A request the host does not take is sent again, up to attempts times, delayMs apart.
		/// </summary>
		public void ScheduleExportIFC(string exporterPath, ArgsExportIFC args, int attempts, int delayMs, Action<bool> done)
		{
			var msg = new MsgArgs { arg = new List<MsgArg> { new MsgArg { asString = exporterPath }, new MsgArg { asBinary = ArgsExportIFC.SerializeToBytes(args) } } };
			// Example: attempts 3 and delayMs 500 allow up to three requests with a 500 ms wait
			// between each, and done(false) follows the third failure. An Ok reply with no data,
			// or with a false or missing flag, also gives false without a retry.
			rpc.request(this, "rpcRequestExportToIFC", MsgArgs.SerializeToBytes(msg), (res, data) =>
			{
				if (res == RPC.Result.Ok)
					done(data != null && MsgArg.Deserialize(data).asBool?.val == true);
				else if (attempts > 1)
					System.Threading.Tasks.Task.Delay(delayMs).ContinueWith(t => ScheduleExportIFC(exporterPath, args, attempts - 1, delayMs, done));
				else
					done(false);
			});
		}

		public void rpcActionLockHost(AppCommon from, byte[] data)
		{
			MsgArg msg = MsgArg.Deserialize(data);
			int peer_id = msg.asInt.val;
			// The message must carry the peer id in asInt and at least two strings: the lock host
			// id, then the folder.
			string lockHostId = msg.asStrings.list[0];
			string folder = msg.asStrings.list[1];
			string folderKey = folder.ToLowerInvariant();

			lock (mapLockHost)
			{


				Dictionary<string, int> lockPaths;
				if (!mapLockHost.TryGetValue(lockHostId, out lockPaths))
				{
					lockPaths = new Dictionary<string, int>();
					mapLockHost.Add(lockHostId, lockPaths);
				}

				// A peer id of 0 or more sets or replaces the folder's owner, and a negative one
				// removes the entry. The inner dictionary for the host is created even on a
				// removal.
				if (peer_id >= 0)
				{
					if (!lockPaths.ContainsKey(folderKey))
					{
						lockPaths.Add(folderKey, peer_id);
					}
					else
						lockPaths[folderKey] = peer_id;
				}
				else
				{
					if (lockPaths.ContainsKey(folderKey))
					{
						lockPaths.Remove(folderKey);
					}
				}
			}

			// The event gets the folder in its original case and the raw peer id, which is
			// negative on release.
			if (eventOnLockHost != null)
				eventOnLockHost(lockHostId, folder, peer_id);
		}

		public override void OnInputMsg(AppCommon from, Router.Msg msg)
		{
			base.OnInputMsg(from, msg);
		}

		public AppShareMirrorClient(int peer_id, AppConfig config) :
			 base(peer_id, config) {
		}
	}


	// This is a mirror of a viewer.
	public class AppViewerMirrorClient : AppMirrorClient {
		//Current opened project data
		public ulong hwnd;
		public ProjectRef projectRef;
		public string projectTitle;
		public Int32 projectPositioning;
		public bool isGuiReady = false; //gui ready or not

		public Action<bool> OnGuiReadyChaged;
		public Action OnProjectOpenned;


		/// <summary>
		/// Called for both opened and closed projects (a close passes null, null, 0), so
		/// OnProjectOpenned fires on close too.
		/// </summary>
		protected virtual void onProjectRef(ProjectRef projectRef, string projectTitle, Int32 projectPositioning)
		{
			this.projectRef = projectRef;
			this.projectTitle = projectTitle;
			this.projectPositioning = projectPositioning;

			var cadMaster = (ServiceClient.Singleton.appMaster as AppCadMasterClient);
			if (cadMaster != null && cadMaster.linkedViewer == this)
			{
				cadMaster.onViewerChangeProject(this, projectRef, projectPositioning);
			}

			if (OnProjectOpenned != null)
				OnProjectOpenned();
		}

		protected virtual void onInputMsg(MsgViewer m)
		{

		}

		/// <summary>
		/// Unlike project changes, a positioning update raises no event. It reaches the CAD master
		/// only if this is the master's linked viewer.
		/// </summary>
		public void rpcOnPositioning(AppCommon from, byte[] data)
		{
			projectPositioning = MsgArg.Deserialize(data).asInt.val;
			var cadMaster = (ServiceClient.Singleton.appMaster as AppCadMasterClient);
			if (cadMaster != null && cadMaster.linkedViewer == this)
			{
				cadMaster.ProjectPositioning = projectPositioning;
			}
		}

		public void rpcOnGuiReady(AppCommon from, byte[] data)
		{
			isGuiReady = MsgArg.Deserialize(data).asBool.val;

			if (OnGuiReadyChaged != null)
				OnGuiReadyChaged(isGuiReady);
		}


		public override void OnInputMsg(AppCommon from, Router.Msg msg) {
			base.OnInputMsg(from, msg);

			// Only messages whose type has its low six bits clear are parsed as MsgViewer. All
			// others end after the base handler.
			if ((msg.type & 63) != 0)
				return;

			// A message that fails to parse or handle is logged and dropped rather than thrown.
			// The onInputMsg hook runs after the built-in cases for every code.
			try {
				MsgViewer m = MsgViewer.Deserialize(msg.buf);
				switch (m.code) {
					case MsgViewer.Code.ProjectOpened: onProjectRef(m.projectRef, m.projectTitle, m.projectPositioning); break;
					case MsgViewer.Code.ProjectClosed: onProjectRef(null, null, 0); break;
					case MsgViewer.Code.HWND: hwnd = m.hwnd; break;
				}
				onInputMsg(m);
			} catch (Exception ex) {
				SLog.Write("{0}", ex.ToString());
			}
		}

		public AppViewerMirrorClient(int peer_id, AppConfig config) : 
			base(peer_id, config) {
		}
	}
}
