/*
 * Connects to a local service over Windows named pipes and exchanges framed Msg records with it.
 * Start performs a handshake on the shared pipe to obtain a per-client id, then opens one pipe for
 * writing and one for reading. It then starts a background thread that reads messages and raises
 * OnInputMsg until a read fails. The pipe handles and the connected and thread fields are shared
 * by write, run, Stop and close, and most changes to them happen under lock(this).
 * LoadServiceAndConnect runs Start on another thread, can launch the service executable named in
 * the registry, and polls until the service accepts the connection.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ralveto;


namespace DorviLin
{
public class RouterClient : Router
{
  /// <summary>
  /// Handle read by the reader thread; zero means it is not open.
  /// </summary>
  private nint pipe_in = IntPtr.Zero;
  /// <summary>
  /// Handle that write sends to; when it is zero, write returns false.
  /// </summary>
  private nint pipe_out = IntPtr.Zero;

  /// <summary>
  /// The reader thread that owns the current connection; run compares itself against this field so
  /// that a replaced thread leaves the newer state alone.
  /// </summary>
  private Thread thread;
  private bool connected;
  /// <summary>
  /// Cleared by Stop to cancel a pending LoadServiceAndConnect; a connection that completes after
  /// that is closed instead of reported.
  /// </summary>
  private bool connecting;
  public event Action<Msg> OnInputMsg;
  public event Action OnDisconnect;

  /// <summary>
  /// Reads the Location value from the current-user key first and falls back to the local-machine
  /// key when that value is null or empty; the result can still be null or empty.
  /// </summary>
  public static string getServiceLocation()
  {
    var location = Utils.RegGetString(Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Service", "Location");
    if (string.IsNullOrEmpty(location))
      location = Utils.RegGetString(Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Service", "Location");
    return location;
  }

  /// <summary>
  /// Exceptions from handlers are logged and swallowed, so they do not end the reader loop.
  /// </summary>
  private void onInputMsg(Msg msg)
  {
    if (OnInputMsg != null) {
      try {
        OnInputMsg(msg);
      }
      catch (Exception ex) {
        SLog.Error("{0}", ex.ToString());
      }
    }
  }

  private void onDisconnect()
  {
    SLog.Write("RouterClient: Peer disconnected.");
    if (OnDisconnect != null) {
      try {
        OnDisconnect();
      }
      catch (Exception ex) {
        SLog.Error("{0}", ex.ToString());
      }
    }
  }

  public bool IsConnected
  {
    get { return connected; }
  }

  /// <summary>
  /// Frame layout: an 8-byte header (type, peer_id, src_peer_id, dest_peer_id, then the body length
  /// in little-endian order) followed by the body. For example, a 300-byte body gives the length
  /// bytes 44, 1, 0, 0.
  /// </summary>
  private bool _write(Msg msg)
  {
    try
    {
      int msg_size = 0;
      if (msg.buf != null)
        msg_size = msg.buf.Length;
      byte[] buf = new byte[8];
      buf[0] = (byte)msg.type;
      buf[1] = (byte)msg.peer_id;
      buf[2] = (byte)msg.src_peer_id;
      buf[3] = (byte)msg.dest_peer_id;
      buf[4] = (byte)msg_size;
      buf[5] = (byte)(msg_size >> 8);
      buf[6] = (byte)(msg_size >> 16);
      // The top bit of the length is masked off, which limits lengths to 31 bits; read masks the
      // same bit.
      buf[7] = (byte)(msg_size >> 24 & 0x7F);
      uint written = 0;
      // write header first
      if (!Utils.WriteFile(pipe_out, buf, (uint)buf.Length, ref written, IntPtr.Zero))
        return false;
      // write data next if exists
      if (msg_size != 0)
        if (!Utils.WriteFile(pipe_out, msg.buf, (uint)msg_size, ref written, IntPtr.Zero))
          return false;
      return true;
    }
    catch (Exception ex)
    {
      SLog.Error("{0}", ex.ToString());
      return false;
    }
  }

  /// <summary>
  /// Fills buf completely, looping over partial reads; a zero-byte read counts as the peer closing,
  /// and the method returns false.
  /// </summary>
  private bool _readFile(byte[] buf)
  {
    byte[] _buf = new byte[buf.Length];
    int read_total = 0;
    int total = buf.Length;
    while (read_total < total)
    {
      int read_req = total - read_total;
      uint read = 0;
      if (!Utils.ReadFile(pipe_in, _buf, (uint)read_req, ref read, IntPtr.Zero))
        return false;
      if (read == 0)
        return false;
      Array.Copy(_buf, 0, buf, read_total, read);
      read_total += (int)read;
    }
    return true;
  }

  /// <summary>
  /// msg.buf first holds the header and is then replaced by the body.
  /// </summary>
  private bool read(ref Msg msg)
  {
    try
    {
      msg.buf = new byte[8];
      if (!_readFile(msg.buf))
        return false;
      msg.type = msg.buf[0];
      msg.peer_id = msg.buf[1];
      msg.src_peer_id = msg.buf[2];
      msg.dest_peer_id = msg.buf[3];
      int msg_len = msg.buf[4] & 0xFF;
      msg_len |= (msg.buf[5] << 8) & 0xFF00;
      msg_len |= (msg.buf[6] << 16) & 0xFF0000;
      msg_len |= (msg.buf[7] << 24) & 0x7F000000;
      // When the length is zero, buf is an empty body.
      msg.buf = new byte[msg_len];
      if (msg_len != 0)
      {
        if (!_readFile(msg.buf))
          return false;
      }
      return true;
    }
    catch (Exception ex)
    {
      SLog.Error("{0}", ex.ToString());
      return false;
    }
  }

  public bool write(Msg msg)
  {
    // The lock keeps the header and body of one message from interleaving with another caller's
    // write.
    lock (this)
    {
      if (pipe_out != IntPtr.Zero)
        return _write(msg);
      return false;
    }
  }

  /// <summary>
  /// Reader loop; any failed read ends the connection.
  /// </summary>
  private void run()
  {
    try
    {
      while (true)
      {
        if (pipe_in == IntPtr.Zero)
          break;
        Msg msg = default(Msg);
        if (!read(ref msg))
          break;
        onInputMsg(msg);
      }
    }
    catch (Exception ex)
    {
      SLog.Error("{0}", ex.ToString());
    }
    finally
    {
      lock (this)
      {
        // Only the thread still recorded in the thread field cleans up; a thread that Stop or a
        // new Start has replaced leaves the state untouched.
        if (thread == Thread.CurrentThread)
        {
          connected = false;
          close();
          thread = null;
        }
      }
      // Raised on every exit from the loop, including when this thread skipped the cleanup.
      onDisconnect();
    }
  }

  /// <summary>
  /// Each field is zeroed before its CloseHandle, so other code sees the pipe as gone; errors from
  /// closing are ignored.
  /// </summary>
  private void close()
  {
    var pipe = pipe_out;
    if (pipe != IntPtr.Zero)
    {
      pipe_out = IntPtr.Zero;
      try
      {
        Utils.CloseHandle(pipe);
      }
      catch
      { }
    }
    pipe = pipe_in;
    if (pipe != IntPtr.Zero)
    {
      pipe_in = IntPtr.Zero;
      try
      {
        Utils.CloseHandle(pipe);
      }
      catch
      { }
    }
  }

  /// <summary>
  /// Handshake: open the shared pipe, send one zero byte, read a reply whose body is an ASCII id,
  /// then reopen on the pipes named with that id. If the first open fails, the method sleeps for
  /// timeout ms and tries once more.
  /// </summary>
  public bool Start(int timeout)
  {
    if (connected)
    {
      connected = false;
      stop();
    }

    string id = null;

    try
    {
      string name = $@"\\.\pipe\{PIPE_NAME}";
      IntPtr pipe = Utils.CreateFile(name, 0xC0000000u, 0u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
      // -1 signals a failed open, as with Win32 CreateFile.
      if (pipe.ToInt32() == -1)
      {
        Thread.Sleep(timeout);
        pipe = Utils.CreateFile(name, 0xC0000000u, 0u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
        if (pipe.ToInt32() == -1)
          return false;
      }
      uint written = 0;
      byte[] byte_0 = new byte[1];
      if (!Utils.WriteFile(pipe, byte_0, (uint)byte_0.Length, ref written, IntPtr.Zero))
        return false;
      pipe_in = pipe;
      Msg msg = default(Msg);
      if (read(ref msg))
      {
        using (StreamReader reader = new StreamReader(new MemoryStream(msg.buf), Encoding.ASCII))
          id = reader.ReadToEnd();
      }
      else
        return false;
      // The shared pipe is closed once the id is known.
      pipe_in = IntPtr.Zero;
      Utils.CloseHandle(pipe);
      // This client writes to the pipe whose name contains "in" and reads from the one whose name
      // contains "out".
      name = $@"\\.\pipe\{PIPE_NAME}in{id}";
      pipe = Utils.CreateFile(name, 0x40000000u, 0u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
      if (pipe.ToInt32() == -1)
        return false;
      pipe_out = pipe;
      name = $@"\\.\pipe\{PIPE_NAME}out{id}";
      pipe = Utils.CreateFile(name, 0x80000000u, 0u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
      if (pipe.ToInt32() == -1)
        return false;
      pipe_in = pipe;
    }
    catch (Exception ex)
    {
      SLog.Error("{0}", ex.ToString());
      pipe_in = IntPtr.Zero;
      pipe_out = IntPtr.Zero;
      return false;
    }
    // These are set only after both pipes have opened; the reader thread starts after that.
    connected = true;
    thread = new Thread(run);
    thread.IsBackground = true;
    thread.Start();
    SLog.Write("RouterClient: Peer connected.");
    return true;
  }

  private void stop()
  {
    close();
    thread = null;
  }

  /// <summary>
  /// Clears connecting so that a pending LoadServiceAndConnect gives up, and raises OnDisconnect
  /// only if a connection was open.
  /// </summary>
  public void Stop()
  {
    lock (this)
    {
      connecting = false;
      if (!connected)
        return;
      connected = false;
      stop();
    }
    onDisconnect();
  }

  /// <summary>
  /// Runs on a background thread and calls result from that thread; a timeoutSec below 1 is raised
  /// to 1.
  /// </summary>
  public void LoadServiceAndConnect(int timeoutSec, bool tryStartService, Action<bool, string> result)
  {
    _PIPE_NAME = null;
    if (timeoutSec < 1)
      timeoutSec = 1;
    connecting = true;
    Thread th = new Thread(() =>
    {
      if (Start(10))
      {
        lock (this)
        {
          // Stop may have been called while Start was running; in that case the new connection is
          // closed and result is not called.
          if (connecting)
          {
            connecting = false;
            result(true, string.Empty);
            return;
          }
          close();
        }
        return;
      }

      if (tryStartService)
      {
        var location = getServiceLocation();
        if (string.IsNullOrEmpty(location))
        {
          SLog.Write("RouterClient: Unknown Service Location");
          connecting = false;
          result(false, "Location not found");
          return;
        }

        System.Diagnostics.Process process = null;
        try
        {
          process = System.Diagnostics.Process.Start(location, "info");
        }
        catch (Exception ex)
        {
          SLog.Error("{0}", ex.ToString());
          connecting = false;
          result(false, $"Startup error: {ex.Message}");
          return;
        }

        // Number of polling attempts: timeoutSec 3 gives 3000 / 100 = 30 tries, and a failed first
        // open inside Start sleeps 100 ms.
        int cnt = timeoutSec * 1000 / 100;
        for (int i = 0; i < cnt; ++i)
        {
          if (connecting && Start(100))
          {
            lock (this)
            {
              if (connecting)
              {
                connecting = false;
                result(true, string.Empty);
                return;
              }
              close();
            }
            return;
          }
          // Stops waiting early if the launched process has already exited.
          if (process.HasExited)
          {
            SLog.Write("RouterClient: DorviLin ended prematurely");
            connecting = false;
            result(false, "DorviLin ended prematurely");
            return;
          }
        }
        SLog.Write("RouterClient: Timeout connection to Service");
        connecting = false;
        result(false, "Connection timeout");
        return;
      }
      connecting = false;
      result(false, "Not connected");
    });
    th.IsBackground = true;
    th.Start();
  }
}

}
