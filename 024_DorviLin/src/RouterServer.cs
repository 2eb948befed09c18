/*
 * Routes framed messages between local processes over named pipes. A background accept thread
 * admits only processes running as the same user. It gives each one a fresh pipe number and a Peer
 * in one of 256 slots, and Start puts the master peer in slot 0. Each Peer's reader thread parses
 * frames with read and passes them to inputMsg, which forwards them to other slots or raises
 * OnInputMsg. When a reader stops, endClient frees its slot and raises OnDisconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;

namespace DorviLin {
	public class RouterServer: Router {

		public event Action<Peer, Msg> OnInputMsg;
		public event Action<Peer> OnDisconnect;

		public Peer[] peers = new Peer[256];
		/// <summary>
		/// Kept open after Start. It allows one instance, so a second server that tries to create
		/// the same name fails there.
		/// </summary>
		NamedPipeServerStream pipe_singleton = null;
		NamedPipeServerStream pipe_next_client;
		Thread thread = null;
		int counter = 0;
		bool run = false;
		public bool enable_connect = true;
		int next_peer_id = 1;
		internal static string errorMessage;

		// Under Mono (Linux) the pipes are Unix sockets: they take no access rules, there is no
		// SID and no pipe drain. There the user check compares user names, and RunAsClient runs
		// as the service's own user, so it always passes; the socket's file permissions guard it.
		static readonly bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

		/// <summary>
		/// Pipes that only this Windows user may open (null under Mono).
		/// </summary>
		static PipeSecurity userPipeSecurity() {
			if (!isWindows)
				return null;
			var ps = new PipeSecurity();
			ps.SetAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
			return ps;
		}

		static String currentUser() {
			return isWindows ? WindowsIdentity.GetCurrent().User.Value : WindowsIdentity.GetCurrent().Name;
		}

		/// <summary>
		/// Reads one frame: an 8-byte header (type, peer_id, src_peer_id, dest_peer_id, then a
		/// 31-bit little-endian length) followed by the payload. Returns false on a short header, a
		/// length above free memory, a stream end mid-payload or any exception, and the reader loop
		/// then drops the peer.
		/// </summary>
		static bool read(PipeStream pipe, ref Msg msg)
        {
            try
            {
                msg.buf = new byte[8];
                int rs = pipe.Read(msg.buf, 0, 8);
                if(rs != 8)
                    return false;

                msg.type = msg.buf[0];
                msg.peer_id = msg.buf[1];
                msg.src_peer_id = msg.buf[2];
                msg.dest_peer_id = msg.buf[3];

                // Example: length bytes 10 27 00 00 give 0x10 | 0x27 << 8 = 10000. The top bit of
                // the last byte is masked, so the length is never negative.
                int len = msg.buf[4] & 0xFF;
                len |= ((msg.buf[5] << 8) & 0xFF00);
                len |= ((msg.buf[6] << 16) & 0xFF0000);
                len |= ((msg.buf[7] << 24) & 0x7F000000);

                if (len > DeviceInfo.GetAvailMem())
                    return false;

                msg.buf = new byte[len];
                if (len != 0)
                {
                    int count = 0;
                    // Read may return fewer bytes than asked, so the loop repeats it; a return of
                    // zero means the writer closed the pipe.
                    while (count < len)
                    {
                        int lenrs = len - count;
                        rs = pipe.Read(msg.buf, count, lenrs);
                        count += rs;
                        if (rs <= 0)
                            return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
			    SLog.Error("{0}", e.ToString());
			    return false;
            }
		}

		/// <summary>
		/// Writes a frame in the layout read expects, with the top length bit dropped to match. A
		/// null buf is sent as a header with length 0.
		/// </summary>
		static bool write(PipeStream pipe, Msg msg)
        {
            try
            {
                int len = 0;
                if(msg.buf != null)
                    len = msg.buf.Length;

                byte[] pre = new byte[8];
                pre[0] = (byte)(msg.type & 0xFF);
                pre[1] = (byte)(msg.peer_id & 0xFF);
                pre[2] = (byte)(msg.src_peer_id & 0xFF);
                pre[3] = (byte)(msg.dest_peer_id & 0xFF);
                pre[4] = (byte)(len & 0xFF);
                pre[5] = (byte)((len >> 8) & 0xFF);
                pre[6] = (byte)((len >> 16) & 0xFF);
                pre[7] = (byte)((len >> 24) & 0x7F);
                pipe.Write(pre, 0, pre.Length);
                if(len != 0)
                    pipe.Write(msg.buf, 0, len);

                return true;
            }
            catch (Exception e)
            {
			    SLog.Error("{0}", e.ToString());
			    return false;
            }
		}

		/// <summary>
		/// Puts the sender's slot into src_peer_id, replacing whatever the client sent. Server
		/// frames go to OnInputMsg when dest is 0, and otherwise only to the connected destination.
		/// Other frames are mirrored or sent to one destination, and OnInputMsg sees them too.
		/// Destinations outside 1..255 or in empty slots are dropped.
		/// </summary>
		void inputMsg(Peer peer, Msg msg) {
			msg.src_peer_id = peer.ID;
			if((msg.type & MSG_SERVER) != 0) {
				int dest_peer_id = msg.dest_peer_id;
				if(dest_peer_id == 0) {
					if(OnInputMsg != null) {
						try {
							OnInputMsg(peer, msg);
						}
						catch(Exception e) {
							SLog.Error("{0}", e.ToString());
						}
					}
				}
				else if(dest_peer_id > 0 && dest_peer_id < peers.Length) {
					Peer peer_dest = peers[dest_peer_id];
					if (peer_dest != null && peer_dest.connected)
						peer_dest._write(msg);
				}

				
			} else {
				if ((msg.type & MSG_MIRROR_ALL) != 0) {
					// Starting at 1 keeps the master out of mirroring. _write skips any peer whose
					// outbound pipe is not connected.
					for (int i = 1; i < peers.Length; i++) {
						if (i != peer.ID) {
							var p = peers[i];
							if (p != null) {
								p._write(msg);
							}
						}
					}
				}
				else {
					int dest_peer_id = msg.dest_peer_id;
					if (dest_peer_id > 0 && dest_peer_id < peers.Length) {
						Peer peer_dest = peers[dest_peer_id];
						if (peer_dest != null && peer_dest.connected)
							peer_dest._write(msg);
					}
				}

				if (OnInputMsg != null) {
					try {
						OnInputMsg(peer, msg);
					}
					catch (Exception e) {
						SLog.Error("{0}", e.ToString());
					}
				}
			}
		}


		/// <summary>
		/// The slot is cleared before the event so it can be reused. If the slot was already empty,
		/// no event is raised.
		/// </summary>
		void endClient(byte id) {
			Peer peer = peers[id];
			lock(this)
				peers[id] = null;
			if(peer == null)
				return;
			
			if(OnDisconnect != null) {
				try {
					OnDisconnect(peer);
				}
				catch(Exception e) {
					SLog.Error("{0}", e.ToString());
				}
			}

			SLog.Write("Peer disconnected. pipe: {0}, indx: {1}", peer.pipe_id, peer.ID);
		}




		/// <summary>
		/// Tries each slot at most once, starting from next_peer_id. Example: at 255 it fills slot
		/// 255; the next call tries 256 % 256 = 0, finds the master there and takes slot 1 if it is
		/// free. With every slot taken, no peer is made.
		/// </summary>
		void nextClient(int pipe_id) {
			lock (this)
				for (int i = 0; i < peers.Length; i++) {
					int ind = next_peer_id++ % peers.Length;
					Peer peer = peers[ind];
					if (peer == null) {
						peer = new Peer(this, pipe_id, (byte)ind);
						peers[ind] = peer;
						peer.start();
						SLog.Write("Peer connected. pipe: {0}, indx: {1}", pipe_id, ind);
						break;
					}
				}
		}

		/// <summary>
		/// One server pipe instance serves clients in turn. Each client gets a single reply, is
		/// disconnected, and then uses the per-peer pipes named from the number it received.
		/// </summary>
		void waitClient() {

			String host_user = currentUser();
			thread = new Thread(() => {
				try {
					var pc = userPipeSecurity();
					pipe_next_client = new NamedPipeServerStream(Router.PIPE_NAME, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0x00019000, 0x00019000, pc);
					while(true) {
						try {
						pipe_next_client.WaitForConnection();
						// The client sends one byte first, because on Windows the server can
						// impersonate a pipe client only after reading from it.
						pipe_next_client.ReadByte();
						String user = null;

						pipe_next_client.RunAsClient(new PipeStreamImpersonationWorker(() => {
							user = currentUser();
						}));
						

						if(String.Equals(host_user, user) && enable_connect) {
							nextClient(counter); //индекс пайпа порождаемого клиентом
							// The reply is an ordinary frame whose payload is the pipe number in
							// ASCII; counter 7 gives payload '7' and length 1.
							using(var ms = new MemoryStream()) {
								var sw = new StreamWriter(ms, System.Text.Encoding.ASCII);
								sw.Write(String.Format("{0}", counter));
								sw.Flush();

								Msg msg = new Msg();
								msg.buf = ms.ToArray();
								write(pipe_next_client, msg);
							}
							// Disconnect discards unread data, so the server first waits for the
							// client to read the reply.
							if (isWindows)
								pipe_next_client.WaitForPipeDrain();
							pipe_next_client.Disconnect();
							counter++;
						} else {
							pipe_next_client.Disconnect();
						}
						}
						catch (IOException ex) {
							SLog.Error("{0}", ex.ToString());
							try { pipe_next_client.Disconnect(); } catch { }
						}
					}
				}
				catch (Exception e) {
					SLog.Error("{0}", e.ToString());
				}
				finally {
					thread = null;

					if (pipe_next_client != null) {
						try {
							NamedPipeServerStream p = pipe_next_client;
							pipe_next_client = null;
							p.Close();
						}
						catch { }
					}
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}


		/// <summary>
		/// Returns false with errorMessage set when the singleton pipe cannot be created, as when
		/// another server holds the name. Otherwise it clears any earlier run, then starts the
		/// master peer and the accept thread under the lock, so nextClient waits until slot 0 is
		/// filled.
		/// </summary>
		public bool Start() {
			if (pipe_singleton == null) {
				try {
					String IPC_PIPE_WATCHDOG = String.Format("{0}singleton", PIPE_NAME);
					pipe_singleton = new NamedPipeServerStream(IPC_PIPE_WATCHDOG, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 102400, 102400);
				}
				catch(Exception e) {
					errorMessage = e.Message;
					SLog.Error("{0}", e.ToString());
					return false;
				}
			}
			lock (this) {
				Stop();
				run = true;

				//создаем объект связанный с сервером как 0-й слот (MASTER_ID)
				this.peers[0] = new AppShareMasterPeer(this, -1, 0);
				this.peers[0].start();

				waitClient();
			}
			

			return true;
		}

		/// <summary>
		/// Does nothing unless the router is running. It closes the listening pipe, aborts every
		/// peer and empties every slot, the master's included.
		/// </summary>
		public void Stop() {
			List<Peer> lst = new List<Peer>();
			lock (this) {
				if(!run)
					return;
				run = false;

				try {
					thread = null;

					if (pipe_next_client != null) {
						try {
							NamedPipeServerStream p = pipe_next_client;
							pipe_next_client = null;
							p.Close();
						}
						catch { }
					}
				}
				catch { }

				for(int i = 0; i < peers.Length; i++) {
					Peer peer = peers[i];
					if(peer != null)
						peer.abort();
					peers[i] = null;
					lst.Add(peer);
				}
			}
		}

		/// <summary>
		/// One connected process. Frames from it arrive on pipe_in and frames to it leave on
		/// pipe_out. ID is its slot, and pipe_id is the number in its pipe names, -1 for the
		/// master.
		/// </summary>
		public class Peer {
			public AppServer app;
			public byte ID;
			public bool connected;
			RouterServer THIS;
			NamedPipeServerStream pipe_in, pipe_out;
			public int pipe_id;
			Thread thread;

			/// <summary>
			/// Sends the frame unchanged, keeping the src_peer_id set by inputMsg. The lock keeps
			/// frames from concurrent senders whole.
			/// </summary>
			public virtual bool 	_write(Msg msg) {
				lock (this) {
					if (pipe_out != null && pipe_out.IsConnected) {
						return RouterServer.write(pipe_out, msg);
					}
					return false;
				}
			}

			/// <summary>
			/// Sends on behalf of the server. It is refused until both pipes are connected, and the
			/// frame is marked as coming from slot 0.
			/// </summary>
			public bool write(Msg msg) {
				if (!connected)
					return false;
				msg.src_peer_id = 0;
				return _write(msg);       
			}

			/// <summary>
			/// connected turns true only after the client has opened both pipes, inbound first. The
			/// finally closes both pipes and frees the slot.
			/// </summary>
			void run() {
				try {
					pipe_in.WaitForConnection();
					pipe_out.WaitForConnection();
					connected = true;
					while(true) {
						var pipe = pipe_in;
						if (pipe == null || pipe.IsConnected == false)
							break;
						Msg msg = new Msg();
						if (!read(pipe, ref msg))
							break;
						THIS.inputMsg(this, msg);
					}
				}
				catch (Exception e) {
					SLog.Error("{0}", e.ToString());
				}
				finally {
					lock(this) {
						thread = null;
						close();
					}
					THIS.endClient(ID);
				}
			}

			public virtual void start() {
				var ps = userPipeSecurity();

				pipe_in = new NamedPipeServerStream(String.Format("{0}in{1}", PIPE_NAME, pipe_id), PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0x00019000, 0x00019000, ps);
				pipe_out = new NamedPipeServerStream(String.Format("{0}out{1}", PIPE_NAME, pipe_id), PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0x00019000, 0x00019000, ps);

				thread = new Thread(run);
				thread.IsBackground = true;
				thread.Start();
			}
			
			void close() {
				connected = false;
				var p = pipe_out;
				if (p != null) {
					pipe_out = null;
					try { p.Close(); } catch { }
				}
				p = pipe_in;
				if (p != null) {
					pipe_in = null;
					try { p.Close(); } catch { }
				}
			}

			/// <summary>
			/// Closes the pipes but leaves the slot alone. The reader thread then leaves its loop
			/// and runs endClient itself.
			/// </summary>
			public virtual void abort() {
				lock (this) {
					thread = null;
					close();
				}
			}

			public Peer(RouterServer THIS, int pipe_id, byte ID) {
				this.THIS = THIS;
				this.pipe_id = pipe_id;
				this.ID = ID;          
			}
		}
		
		
	}
}
