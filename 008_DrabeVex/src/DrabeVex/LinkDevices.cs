/*
 * Tracks which mobile devices are attached, by UDID, and notifies listeners through
 * OnDeviceConnected and OnDeviceDisconnected. Init checks that the device service is running and
 * loads the native libimobiledevice libraries for the process architecture. Update reconciles the
 * known list with the library's current device list, and iDeviceEventCallBack handles single add
 * and remove events. The udids list is changed under the object lock, while the notifications are
 * raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using iMobileDevice;
using iMobileDevice.Lockdown;
using iMobileDevice.iDevice;
using amazon.lib;
using System.ServiceProcess;
using System.Windows;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DrabeVex
{
  public class LinkDevices
  {
    /// <summary>
    /// Win32 loader used to load each native DLL by its full path.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    static extern IntPtr LoadLibrary(string dllToLoad);

    public Action<string> OnDeviceConnected;
    public Action<string> OnDeviceDisconnected;
    List<string> udids = new List<string>();

    /// <summary>
    /// Returns a copy, so callers can iterate while devices come and go.
    /// </summary>
    public List<string> Devices
    {
      get
      {
        lock (this)
        {
          return new List<string>(udids);
        }
      }
    }

    public bool IsDeviceConnected
    {
      get
      {
        return udids.Count > 0;
      }
    }

    /// <summary>
    /// Adds the UDID without checking for duplicates; Update only calls it for UDIDs that are not
    /// yet known.
    /// </summary>
    void connect(string _udid)
    {
      lock (this)
      {
        Log.Write("iDevice connected : {0}", _udid);
        udids.Add(_udid);
      }
      if (OnDeviceConnected != null)
      {
        OnDeviceConnected(_udid);
      }
    }

    void disconnect(string _udid)
    {
      lock (this)
      {
        Log.Write("iDevice disconnected : {0}", _udid);
        udids.Remove(_udid);
      }
      if (OnDeviceDisconnected != null)
      {
        OnDeviceDisconnected(_udid);
      }
    }

    /// <summary>
    /// Event types other than add and remove are ignored.
    /// </summary>
    void iDeviceEventCallBack(ref iDeviceEvent devEvent, IntPtr userData)
    {
      switch (devEvent.@event)
      {
        case iDeviceEventType.DeviceAdd:
          connect(devEvent.udidString);
          break;
        case iDeviceEventType.DeviceRemove:
          disconnect(devEvent.udidString);
          break;
      }
    }

    /// <summary>
    /// Reconciles with a fresh device list. An empty or null list disconnects every known device;
    /// otherwise new UDIDs are connected first, and if the counts then match nothing was removed.
    /// Example: known A, B and reported B, C connects C, giving A, B, C against 2 reported, so A is
    /// disconnected. A failed list call changes nothing.
    /// </summary>
    public void Update()
    {
      var api = LibiMobileDevice.Instance.iDevice;
      ReadOnlyCollection<string> devices_udids;
      int count = 0;
      var ret = api.idevice_get_device_list(out devices_udids, ref count);
      if (ret == iDeviceError.Success)
      {
        if (devices_udids == null || count == 0)
        {
          if (udids.Count > 0)
          {
            // Iterates over a copy, because disconnect removes entries from udids.
            foreach (string udid in new List<string>(udids))
            {
              disconnect(udid);
            }
          }
        }
        else
        {
          foreach (string udid in devices_udids)
          {
            if (!udids.Contains(udid))
            {
              connect(udid);
            }
          }

          if (devices_udids.Count == udids.Count)
          {
            return;
          }

          // Removals are collected first, since calling disconnect during the loop would modify
          // udids while it is being enumerated.
          List<string> removed_udids = null;
          foreach (string udid in udids)
          {
            if (!devices_udids.Contains(udid))
            {
              if (removed_udids == null)
              {
                removed_udids = new List<string>();
              }
              removed_udids.Add(udid);
            }
          }

          if (removed_udids != null)
          {
            foreach (string udid in removed_udids)
            {
              disconnect(udid);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns false after showing a message when the named service is stopped or not installed.
    /// The native libraries are loaded only when the service is running, and LoadNative may throw.
    /// </summary>
    public bool Init()
    {
      bool isAppleMobileDeviceServiceRunning = false;
      var serviceControllers = ServiceController.GetServices();
      if (serviceControllers != null)
      {
        foreach (ServiceController controller in serviceControllers)
        {
          if (string.Equals(controller.ServiceName, "Apple Mobile Device Service"))
          {
            var status = controller.Status;
            if (status == ServiceControllerStatus.Running)
            {
              isAppleMobileDeviceServiceRunning = true;
              break;
            }

            Log.Write("Service 'Apple Mobile Device Service' status: {0}", status);
            MessageBox.Show(LocResources.Resources.AppleMobileDeviceService_not_run, LocResources.Resources.IpadLink_Title);
            return false;
          }
        }
      }

      if (!isAppleMobileDeviceServiceRunning)
      {
        Log.Write("Service 'Apple Mobile Device Service' not found");

        MessageBox.Show(LocResources.Resources.AppleMobileDeviceService_not_found, LocResources.Resources.IpadLink_Title);
        return false;
      }

      LoadNative();
      return true;
    }

    /// <summary>
    /// The native files are expected beside the managed iMobileDevice assembly.
    /// </summary>
    private static void LoadNative()
    {
      var assemblyLocation = typeof(iMobileDevice.NativeLibraries).GetTypeInfo().Assembly.Location;
      var directory = Path.GetDirectoryName(assemblyLocation);
      Load(directory);
    }

    /// <summary>
    /// Looks in win7-x64\native or win7-x86\native under directory, depending on process bitness.
    /// It loads the DLLs in the listed order, so dependencies load before libimobiledevice. A
    /// missing folder or file, or a failed load (reported with its Win32 error code), throws.
    /// </summary>
    private static void Load(string directory)
    {
      if (directory == null) { throw new ArgumentNullException("directory"); }
      if (!Directory.Exists(directory)) { throw new ArgumentOutOfRangeException(String.Format("The directory '{0}' does not exist.", directory)); }

      var items = new string[]
      {
                "msvcr110",
                "vcruntime140",
                "zlib",
                "libiconv",
                "getopt",
                "libeay32",
                "ssleay32",
                "libxml2",
                "libimobiledevice",
      };

      string native_directory;
      if (Environment.Is64BitProcess)
      {
        native_directory = Path.Combine(directory, "win7-x64");
      }
      else
      {
        native_directory = Path.Combine(directory, "win7-x86");
      }

      if (!Directory.Exists(native_directory))
      {
        throw new ArgumentOutOfRangeException(String.Format("The directory '{0}' does not contain a subdirectory for the current architecture. The directory '{0}' does not exist.", directory));
      }

      native_directory = Path.Combine(native_directory, "native");
      if (!Directory.Exists(native_directory))
      {
        throw new ArgumentOutOfRangeException(String.Format("The directory '{0}' does not exist.", directory));
      }

      foreach (var item in items)
      {
        var file = Path.Combine(native_directory, String.Format("{0}.dll", item));
        if (!File.Exists(file))
        {
          throw new FileNotFoundException(String.Format("Could not load the library '{0}' at '{1}', because the file does not exist", item, file));
        }

        if (LoadLibrary(file) == IntPtr.Zero)
        {
          var error = Marshal.GetLastWin32Error();
          throw new Exception(String.Format("Could not load the library '{0}' at '{1}'. The error code was {2}", item, file, error));
        }
      }
    }
  }
}
