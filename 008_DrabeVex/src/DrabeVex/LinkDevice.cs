/*
 * Maintains one framed message link to a single mobile device, identified by UDID, through
 * libimobiledevice. Start opens the device, reads its name once and connects to a fixed device
 * port. It then launches a background thread that reads frames and hands each to onMessage, while
 * Post writes frames from any thread. A frame is an 8-byte little-endian header holding a 32-bit
 * id and a 31-bit length, followed by the payload. Every send or receive failure goes through
 * opDisconnected, which closes the handles once, raises onDisconnected and asks the main window to
 * refresh; the object lock guards the connected flag and the handles.
 */
using System;
using System.Windows;
using iMobileDevice;
using iMobileDevice.Lockdown;
using iMobileDevice.iDevice;
using System.Threading;
using amazon.lib;


namespace DrabeVex
{
  public class LinkDevice : QuavoBex.Link
  {
    /// <summary>
    /// Shared by all instances, so devices whose names cannot be read get distinct labels: Device
    /// 1, Device 2 and so on.
    /// </summary>
    static int unknown_name = 1;
    iDeviceHandle handle;
    iDeviceConnectionHandle connection;
    bool isConnected = false;
    string udid;
    string name;
    /// <summary>
    /// Falls back to the UDID until Start has read or assigned a name.
    /// </summary>
    public string Name
    {
      get
      {
        if (!String.IsNullOrEmpty(name))
        {
          return name;
        }
        else
        {
          return udid;
        }
      }
    }

    public override bool IsConnected
    {
      get
      {
        return isConnected;
      }
    }

    /// <summary>
    /// Cleanup runs only once, because the flag is tested and cleared under the lock; failures
    /// arriving from Post, the reader thread and Stop therefore disconnect a single time. The UI
    /// refresh is queued to the dispatcher because this may run on the reader thread.
    /// </summary>
    void opDisconnected()
    {
      lock (this)
      {
        if (!isConnected)
        {
          return;
        }
        isConnected = false;
        close();
      }
      Log.Write("LinkDevice {0}: Stoped.", Name);

      App.AddLog(string.Format("{0}: Evvirel Disconnected", Name));
      onDisconnected();
      Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
          delegate ()
          {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            if (mw != null)
            {
              mw.UpdateGui();
            }
          }
          ));
    }
    /// <summary>
    /// Header example: id 0x01020304 with a 300-byte payload gives 04 03 02 01 2C 01 00 00. A null
    /// msg sends a header with length 0 and no payload. Header and payload are sent under one lock,
    /// so frames from concurrent callers do not interleave.
    /// </summary>
    public override void Post(int id, byte[] msg)
    {
      try
      {
        lock (this)
        {
          if (!isConnected)
          {
            return;
          }
          int ms_len = 0;
          if (msg != null)
          {
            ms_len = msg.Length;
          }

          byte[] id_buf = new byte[8];
          id_buf[0] = (byte)(id & 0xff); id >>= 8;
          id_buf[1] = (byte)(id & 0xff); id >>= 8; ;
          id_buf[2] = (byte)(id & 0xff); id >>= 8; ;
          id_buf[3] = (byte)(id & 0xff); id >>= 8; ;
          id_buf[4] = (byte)(ms_len & 0xff);
          id_buf[5] = (byte)((ms_len >> 8) & 0xff);
          id_buf[6] = (byte)((ms_len >> 16) & 0xff);
          // Masking the top bit keeps the length within the 31 bits that read() accepts.
          id_buf[7] = (byte)((ms_len >> 24) & 0x7f);

          var api = LibiMobileDevice.Instance.iDevice;
          uint bytesSent = 0;
          var send_err = api.idevice_connection_send(connection, id_buf, (uint)id_buf.Length, ref bytesSent);
          if (send_err != iDeviceError.Success)
          {
            Log.Write("idevice send error: {0}", send_err.ToString());
            opDisconnected();
            return;
          }
          if (!isConnected)
          {
            return;
          }
          if (ms_len != 0)
          {
            send_err = api.idevice_connection_send(connection, msg, (uint)msg.Length, ref bytesSent);
            if (send_err != iDeviceError.Success)
            {
              Log.Write("idevice send error: {0}", send_err.ToString());
              opDisconnected();
              return;
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
        opDisconnected();
      }
    }

    /// <summary>
    /// Blocks until buf is completely filled, receiving repeatedly into a buffer sized to the bytes
    /// still missing. It returns false when the link is closed or a receive fails; a failed receive
    /// also disconnects. An empty buffer returns true at once.
    /// </summary>
    bool readBuffer(byte[] buf)
    {
      int s = buf.Length;
      if (s > 0)
      {
        int pos = 0;
        var api = LibiMobileDevice.Instance.iDevice;
        while (s > 0)
        {
          if (!isConnected)
          {
            return false;
          }
          uint bytesReceived = 0;
          byte[] tmp_buf = new byte[(buf.Length - pos)];
          var ret = api.idevice_connection_receive(connection, tmp_buf, (uint)tmp_buf.Length, ref bytesReceived);
          if (ret != iDeviceError.Success)
          {
            Log.Write("idevice receive error: {0}, {1} != {2}", ret.ToString(), bytesReceived, tmp_buf.Length);
            opDisconnected();
            return false;
          }
          if (bytesReceived > 0)
          {
            Array.Copy(tmp_buf, 0, buf, pos, bytesReceived);
            pos += (int)bytesReceived;
            s -= (int)bytesReceived;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Reads one frame: decodes the 8-byte header as a little-endian id and length, then reads
    /// exactly that many payload bytes. It returns null when the link is down or reading fails,
    /// which ends the loop in run. A zero length yields an empty, non-null array.
    /// </summary>
    byte[] read(out int id)
    {
      id = 0;
      if (!isConnected)
      {
        return null;
      }
      try
      {
        byte[] id_buf = new byte[8];
        if (!readBuffer(id_buf))
        {
          return null;
        }
        int i = id_buf[0] & 0xff;
        i |= ((id_buf[1] << 8) & 0xff00);
        i |= ((id_buf[2] << 16) & 0xff0000);
        i |= ((id_buf[3] << 24) & unchecked((int)0xff000000));
        id = i;

        int length = (id_buf[4] & 0xff);
        length |= ((id_buf[5] << 8) & 0xff00);
        length |= ((id_buf[6] << 16) & 0xff0000);
        // Masking the high byte with 0x7f keeps the length non-negative, so at most 2^31-1 bytes
        // are allocated.
        length |= ((id_buf[7] << 24) & 0x7f000000);
        byte[] buf = new byte[length];
        if (!readBuffer(buf))
        {
          return null;
        }
        return buf;
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
        opDisconnected();
        return null;
      }
    }

    /// <summary>
    /// The handle is disposed only together with the connection. A handle left without a connection
    /// by a failed connect is disposed in Start itself.
    /// </summary>
    void close()
    {
      lock (this)
      {
        var api = LibiMobileDevice.Instance.iDevice;
        if (connection != null)
        {
          connection.Dispose();
          connection = null;
          Log.Write("LinkDevice: Closed.");
          handle.Dispose();
          handle = null;
        }
      }
    }

    /// <summary>
    /// Reader loop on the background thread; reads happen without the lock. If the loop ends while
    /// the link is still marked connected, including when onMessage throws, the finally block tears
    /// the link down.
    /// </summary>
    void run()
    {
      try
      {
        while (isConnected)
        {
          int id;
          byte[] buf = read(out id);
          if (buf == null)
          {
            break;
          }
          else
          {
            onMessage(id, buf);
          }
        }
        return;
      }
      catch (Exception e)
      {
        Log.Write("{0}", e.ToString());
      }
      finally
      {
        lock (this)
        {
          if (isConnected)
          {
            opDisconnected();
          }
        }
      }
    }

    /// <summary>
    /// Does nothing if the link is already down, so repeated calls are harmless.
    /// </summary>
    public override void Stop()
    {
      lock (this)
      {
        if (isConnected)
        {
          opDisconnected();
        }
      }
    }

    /// <summary>
    /// Returns true at once if already connected. The name is looked up only while it is empty, so
    /// the plain Connected log and UI refresh happen once per instance, while the Evvirel Connected
    /// messages repeat on every successful connect. On a failed connect the handle is released, so
    /// a later Start opens it afresh; UnknownError is not logged.
    /// </summary>
    public bool Start()
    {
      lock (this)
      {
        if (isConnected)
        {
          return true;
        }
        var api = LibiMobileDevice.Instance.iDevice;
        var ret = api.idevice_new(out handle, udid);
        if (ret != iDeviceError.Success)
        {
          Log.Write("iDevice {0} idevice_new error : {1}", udid, ret.ToString());
          return false;
        }

        if (String.IsNullOrEmpty(name))
        {
          LockdownClientHandle lockdownHandle;
          var lockdown = LibiMobileDevice.Instance.Lockdown;
          if (lockdown.lockdownd_client_new(handle, out lockdownHandle, "Evvirel") == LockdownError.Success)
          {
            lockdown.lockdownd_get_device_name(lockdownHandle, ref name);
            lockdownHandle.Dispose();
          }
          else
          {
            name = string.Format("Device {0}", unknown_name++);
          }

          Log.Write("LinkDevice {0}: Connected.", Name);
          App.AddLog(string.Format("{0}: Connected", Name));
          Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
              delegate ()
              {
                MainWindow mw = Application.Current.MainWindow as MainWindow;
                if (mw != null)
                {
                  mw.UpdateGui();
                }
              }
              ));
        }

        // Connects to a fixed port on the device.
        ret = api.idevice_connect(handle, 21012, out connection);
        if (ret != iDeviceError.Success)
        {
          if (ret != iDeviceError.UnknownError)
          {
            Log.Write("iDevice {0} idevice_connect error : {1}", Name, ret.ToString());
          }
          handle.Dispose();
          handle = null;
          return false;
        }
        // The flag must be set before the thread starts, because run exits at once while it is
        // false.
        isConnected = true;

        Thread thread = new Thread(this.run);
        thread.IsBackground = true;
        thread.Start();

        Log.Write("LinkDevice {0}: Started.", Name);
        App.AddLog(string.Format("{0}: Evvirel Connected", Name));
        onConnected();
        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
            delegate ()
            {
              MainWindow mw = Application.Current.MainWindow as MainWindow;
              if (mw != null)
              {
                mw.UpdateGui();
              }
            }
            ));
        return true;
      }
    }
    public LinkDevice(string udid)
    {
      this.udid = udid;
    }
  }
}
