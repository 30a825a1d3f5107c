// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_SerialUSB (009), and the serial
// device's side: bytes it sends and takes; while it is busy (NAKs), written bytes wait in the out buffer.
using System.Collections.Generic;
using System.Threading;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    /// <summary>
    /// Keeps each plugged serial device's state under the host's lock. Bytes the device sends queue
    /// in In, where Read_Helper takes them. Bytes the host writes queue in Out. Transfer moves them
    /// to Device whenever the device is not busy, and Received takes them from there. Flush waits
    /// on the host lock until Out is empty, woken by the pulse in Transfer.
    /// </summary>
    public static class RENVABEX_Premium_USBHost_USBH_SerialUSB
    {
        private class Serial
        {
            public readonly List<byte> In = new List<byte>(), Out = new List<byte>(), Device = new List<byte>();
            public bool Busy;
            public int Baudrate, DataBits;
            public uint Parity, StopBits, Handshake;
        }

        /// <summary>The device sends bytes to the host.</summary>
        public static void Send(uint id, params byte[] data)
        {
            lock (Host.Sync) Host.State<Serial>(id).In.AddRange(data);
        }

        /// <summary>Returns, and takes away, what has reached the device.</summary>
        public static byte[] Received(uint id)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(id);
                byte[] data = s.Device.ToArray();
                s.Device.Clear();
                return data;
            }
        }

        public static void SetBusy(uint id, bool busy)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(id);
                s.Busy = busy;
                Transfer(s);
            }
        }

        internal static void Init(USBH_SerialUSB serial, uint id, byte interfaceIndex, byte type, int baudrate, uint parity, int dataBits, uint stopBits)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(id);
                s.Baudrate = baudrate;
                s.Parity = parity;
                s.DataBits = dataBits;
                s.StopBits = stopBits;
                s.Handshake = 0;
            }
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_SerialUSB serial)
        {
        }

        internal static int Write_Helper(USBH_SerialUSB serial, byte[] buffer, int offset, int count)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(serial.ID);
                for (int i = 0; i < count; i++) s.Out.Add(buffer[offset + i]);
                Transfer(s);
                return count;
            }
        }

        internal static int Read_Helper(USBH_SerialUSB serial, byte[] buffer, int offset, int count)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(serial.ID);
                int n = global::System.Math.Min(count, s.In.Count);
                s.In.CopyTo(0, buffer, offset, n);
                s.In.RemoveRange(0, n);
                return n;
            }
        }

        internal static void DiscardInBuffer(USBH_SerialUSB serial)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).In.Clear();
        }

        internal static void DiscardOutBuffer(USBH_SerialUSB serial)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).Out.Clear();
        }

        /// <summary>Blocks until the out buffer has reached the device; throws once the device is gone.</summary>
        internal static void Flush(USBH_SerialUSB serial)
        {
            lock (Host.Sync)
            {
                Serial s = Host.State<Serial>(serial.ID);
                while (s.Out.Count > 0)
                {
                    Monitor.Wait(Host.Sync);
                    Host.State<Serial>(serial.ID);
                }
            }
        }

        internal static int get_Baudrate(USBH_SerialUSB serial)
        {
            lock (Host.Sync) return Host.State<Serial>(serial.ID).Baudrate;
        }

        internal static void set_Baudrate(USBH_SerialUSB serial, int value)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).Baudrate = value;
        }

        internal static int get_DataBits(USBH_SerialUSB serial)
        {
            lock (Host.Sync) return Host.State<Serial>(serial.ID).DataBits;
        }

        internal static void set_DataBits(USBH_SerialUSB serial, int value)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).DataBits = value;
        }

        internal static uint GetHandshake(USBH_SerialUSB serial)
        {
            lock (Host.Sync) return Host.State<Serial>(serial.ID).Handshake;
        }

        internal static void SetHandshake(USBH_SerialUSB serial, uint h)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).Handshake = h;
        }

        internal static uint GetPaity(USBH_SerialUSB serial)
        {
            lock (Host.Sync) return Host.State<Serial>(serial.ID).Parity;
        }

        internal static void SetPaity(USBH_SerialUSB serial, uint p)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).Parity = p;
        }

        internal static uint GetStopBits(USBH_SerialUSB serial)
        {
            lock (Host.Sync) return Host.State<Serial>(serial.ID).StopBits;
        }

        internal static void SetStopBits(USBH_SerialUSB serial, uint s)
        {
            lock (Host.Sync) Host.State<Serial>(serial.ID).StopBits = s;
        }

        /// <summary>Unless the device is busy, the out buffer goes to it.</summary>
        private static void Transfer(Serial s)
        {
            if (s.Busy) return;
            s.Device.AddRange(s.Out);
            s.Out.Clear();
            Monitor.PulseAll(Host.Sync);
        }
    }
}
