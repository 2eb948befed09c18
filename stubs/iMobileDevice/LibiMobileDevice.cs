// Stand-in for iMobileDevice-net, the managed binding of libimobiledevice (the driver of iOS devices over
// USB): only the calls DrabeVex makes. No device and no usbmux service exist here, so this driver sees no
// device: the device list is empty and every attempt to open a device answers NoDevice.
using System;
using System.Collections.ObjectModel;
using iMobileDevice.iDevice;
using iMobileDevice.Lockdown;

namespace iMobileDevice
{
    public class LibiMobileDevice
    {
        public static LibiMobileDevice Instance { get; } = new LibiMobileDevice();

        public iDeviceApi iDevice { get; } = new iDeviceApi();
        public LockdownApi Lockdown { get; } = new LockdownApi();
    }

    /// <summary>
    /// Names the assembly that carries the native libraries.
    /// </summary>
    public static class NativeLibraries
    {
    }
}

namespace iMobileDevice.iDevice
{
    public enum iDeviceError
    {
        Success = 0,
        InvalidArg = -1,
        UnknownError = -2,
        NoDevice = -3,
        NotEnoughData = -4,
    }

    public enum iDeviceEventType
    {
        DeviceAdd = 1,
        DeviceRemove = 2,
        DevicePaired = 3,
    }

    public struct iDeviceEvent
    {
        public iDeviceEventType @event;
        public string udidString;
    }

    public class iDeviceHandle : IDisposable
    {
        /// <summary>
        /// Nothing is freed in this stub, because no native handle exists; in iMobileDevice-net,
        /// disposing a handle releases the native resource it owns.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class iDeviceConnectionHandle : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class iDeviceApi
    {
        public iDeviceError idevice_get_device_list(out ReadOnlyCollection<string> devices, ref int count)
        {
            devices = new ReadOnlyCollection<string>(new string[0]);
            count = 0;
            return iDeviceError.Success;
        }

        public iDeviceError idevice_new(out iDeviceHandle device, string udid)
        {
            device = null;
            return iDeviceError.NoDevice;
        }

        public iDeviceError idevice_connect(iDeviceHandle device, ushort port, out iDeviceConnectionHandle connection)
        {
            connection = null;
            return iDeviceError.NoDevice;
        }

        public iDeviceError idevice_connection_send(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint sentBytes)
        {
            sentBytes = 0;
            return iDeviceError.NoDevice;
        }

        public iDeviceError idevice_connection_receive(iDeviceConnectionHandle connection, byte[] data, uint len, ref uint receivedBytes)
        {
            receivedBytes = 0;
            return iDeviceError.NoDevice;
        }
    }
}

namespace iMobileDevice.Lockdown
{
    public enum LockdownError
    {
        Success = 0,
        InvalidArg = -1,
        NoRunningSession = -17,
        UnknownError = -256,
    }

    public class LockdownClientHandle : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class LockdownApi
    {
        public LockdownError lockdownd_client_new(iDeviceHandle device, out LockdownClientHandle client, string label)
        {
            client = null;
            // This stub answers InvalidArg to every call, which libimobiledevice also returns for
            // a null device; idevice_new here only hands out null, so no lockdown client is ever
            // made.
            return LockdownError.InvalidArg;
        }

        public LockdownError lockdownd_get_device_name(LockdownClientHandle client, ref string deviceName)
        {
            return LockdownError.InvalidArg;
        }
    }
}
