// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBHostController (009), and the host
// port's other side: devices plugged in and unplugged, each holding the state its class driver keeps.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.SPOT.Hardware;
using RENVABEX.Premium.System;
using RENVABEX.Premium.USBHost;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBHostController
    {
        private const string EventDriver = "RENVABEX_Premium_System_InternalEvent";

        /// <summary>Guards every device of the port and its state; waits for device data wait on it.</summary>
        internal static readonly object Sync = new object();

        private class Device
        {
            public uint Id;
            public USBH_DeviceType Type;
            public ushort VendorId, ProductId;
            public byte Port, Interface;
            public object State;
        }

        private static readonly List<Device> devices = new List<Device>();
        private static readonly Dictionary<uint, Thread> pollers = new Dictionary<uint, Thread>();
        private static uint nextId = InternalEvent.EVENT_USBH_CONNECTED;
        private static bool started;
        private static USBH_ERROR lastError = USBH_ERROR.NoError;

        /// <summary>
        /// Plugs a device into the host port and returns the ID the host gives it. Once the host is
        /// started, the device is enumerated at once and raises its connected event.
        /// </summary>
        public static uint Plug(USBH_DeviceType type, ushort vendorId, ushort productId, byte port, byte interfaceIndex)
        {
            Device device = new Device { Type = type, VendorId = vendorId, ProductId = productId, Port = port, Interface = interfaceIndex };
            Attach(device);
            return device.Id;
        }

        /// <summary>A device on the port that fails to enumerate.</summary>
        public static void PlugFaulty(byte port)
        {
            NativeEventDispatcher.Raise(EventDriver, InternalEvent.EVENT_USBH_BAD, port);
        }

        public static void Unplug(uint id)
        {
            lock (Sync)
            {
                Device device = Find(id);
                if (device == null) return;
                devices.Remove(device);
                Monitor.PulseAll(Sync);
            }
            NativeEventDispatcher.Raise(EventDriver, InternalEvent.EVENT_USBH_DISCONNECTED, id);
        }

        /// <summary>Leaves the port empty and waits until the host polls no device any more.</summary>
        public static void UnplugAll()
        {
            Device[] all;
            lock (Sync) all = devices.ToArray();
            foreach (Device device in all) Unplug(device.Id);
            Thread[] threads;
            lock (Sync)
            {
                threads = new Thread[pollers.Count];
                pollers.Values.CopyTo(threads, 0);
                pollers.Clear();
            }
            foreach (Thread thread in threads) thread.Join(2000);
        }

        /// <summary>Whether the thread that polled the device has ended within the timeout.</summary>
        public static bool PollingStopped(uint id, int millisecondsTimeout)
        {
            Thread thread;
            lock (Sync) pollers.TryGetValue(id, out thread);
            return thread == null || thread.Join(millisecondsTimeout);
        }

        /// <summary>The board starts again: the host waits to be started, and the devices stay in the port.</summary>
        public static void Restart()
        {
            lock (Sync) started = false;
        }

        /// <summary>
        /// Starts the host. The devices already in the port are announced from another thread: as their
        /// interrupts on the board, they wait until the caller, which holds the host's lock, has returned.
        /// </summary>
        internal static void InternalStart()
        {
            Device[] waiting;
            lock (Sync)
            {
                started = true;
                waiting = devices.ToArray();
            }
            if (waiting.Length == 0) return;
            Thread announcer = new Thread(() => { foreach (Device device in waiting) RaiseConnected(device); });
            announcer.IsBackground = true;
            announcer.Start();
        }

        /// <summary>Resets the host: every device is dropped and enumerated anew, under a new ID.</summary>
        internal static void Reset()
        {
            Device[] all;
            lock (Sync)
            {
                lastError = USBH_ERROR.NoError;
                all = devices.ToArray();
            }
            foreach (Device device in all)
            {
                Unplug(device.Id);
                Attach(device);
            }
        }

        internal static USBH_ERROR GetLastError()
        {
            lock (Sync) return lastError;
        }

        internal static void GetDeviceParams(uint ID, out ushort VENDOR_ID, out ushort PRODUCT_ID, out byte PORT_NUMBER)
        {
            lock (Sync)
            {
                Device device = Online(ID);
                VENDOR_ID = device.VendorId;
                PRODUCT_ID = device.ProductId;
                PORT_NUMBER = device.Port;
            }
        }

        /// <summary>The class driver's state of an online device (made on first use); call under Sync.</summary>
        internal static T State<T>(uint id) where T : class, new()
        {
            Device device = Online(id);
            if (!(device.State is T)) device.State = new T();
            return (T)device.State;
        }

        /// <summary>As State, for a driver's polling thread: null once the device is gone.</summary>
        internal static T Poll<T>(uint id) where T : class, new()
        {
            pollers[id] = Thread.CurrentThread;
            return Find(id) == null ? null : State<T>(id);
        }

        /// <summary>Keeps the error as the host's last and returns the exception to throw; call under Sync.</summary>
        internal static Exception Fail(USBH_ERROR error)
        {
            lastError = error;
            return new InvalidOperationException("USB host error: " + error);
        }

        private static Device Online(uint id)
        {
            Device device = Find(id);
            if (device == null) throw Fail(USBH_ERROR.DeviceNotOnline);
            return device;
        }

        private static Device Find(uint id)
        {
            return devices.Find(d => d.Id == id);
        }

        private static void Attach(Device device)
        {
            bool enumerate;
            lock (Sync)
            {
                device.Id = nextId++;
                devices.Add(device);
                enumerate = started;
            }
            if (enumerate) RaiseConnected(device);
        }

        private static void RaiseConnected(Device device)
        {
            NativeEventDispatcher.Raise(EventDriver, device.Id, device.Interface | (uint)device.Type << 8);
        }
    }
}
