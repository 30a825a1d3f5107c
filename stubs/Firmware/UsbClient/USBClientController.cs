// Firmware stand-in for the natives of RENVABEX.Premium.USBClient.USBClientController (002): the USB client
// port, with the PC on its other side seeing the configuration, the maps and each stream's transfers.
using System.Collections.Generic;
using System.Threading;
using Microsoft.SPOT.Hardware.UsbClient;

namespace Firmware
{
    public static class RENVABEX_Premium_USBClient_USBClientController
    {
        private const byte StateRunning = 0x05;
        private const byte StateStopped = 0xFF;
        private const byte StateDetached = 0x00;

        private static readonly object sync = new object();
        private static byte[] streamMap = new byte[0];
        private static uint[] interfaceMap = new uint[0];
        private static Queue<byte[]>[] toPc = new Queue<byte[]>[0];
        private static Queue<byte>[] fromPc = new Queue<byte>[0];
        private static bool running;

        /// <summary>The other side: the configuration the PC read when the port started; null while stopped.</summary>
        public static Configuration Configuration { get; private set; }

        /// <summary>The other side: the stream map given to Init, each stream's write endpoint in the low nibble, read endpoint in the high.</summary>
        public static byte[] StreamMap
        {
            get { lock (sync) return (byte[])streamMap.Clone(); }
        }

        /// <summary>The other side: the interface map given to Init, one entry for each interface number.</summary>
        public static uint[] InterfaceMap
        {
            get { lock (sync) return (uint[])interfaceMap.Clone(); }
        }

        /// <summary>The other side: the PC takes the next transfer that a stream wrote, or null when there is none.</summary>
        public static byte[] Receive(int streamIndex)
        {
            lock (sync)
            {
                byte[] transfer = toPc[streamIndex].Count > 0 ? toPc[streamIndex].Dequeue() : null;
                Monitor.PulseAll(sync);
                return transfer;
            }
        }

        /// <summary>The other side: the PC sends bytes for a stream to read.</summary>
        public static void Send(int streamIndex, byte[] data)
        {
            lock (sync)
            {
                foreach (byte b in data) fromPc[streamIndex].Enqueue(b);
            }
        }

        internal static void Init(byte[] streamMap, uint[] interfaceMap)
        {
            lock (sync)
            {
                RENVABEX_Premium_USBClient_USBClientController.streamMap = (byte[])streamMap.Clone();
                RENVABEX_Premium_USBClient_USBClientController.interfaceMap = (uint[])interfaceMap.Clone();
                toPc = new Queue<byte[]>[streamMap.Length];
                fromPc = new Queue<byte>[streamMap.Length];
                for (int i = 0; i < streamMap.Length; i++)
                {
                    toPc[i] = new Queue<byte[]>();
                    fromPc[i] = new Queue<byte>();
                }
            }
        }

        internal static void Start()
        {
            UsbController controller = UsbController.GetControllers()[0];
            lock (sync)
            {
                Configuration = controller.Configuration;
                running = true;
            }
            controller.Status = StateRunning;
        }

        internal static void Stop()
        {
            lock (sync)
            {
                Configuration = null;
                running = false;
                Monitor.PulseAll(sync);
            }
            UsbController.GetControllers()[0].Status = StateStopped;
        }

        /// <summary>The other side: the cable is pulled, and the port is detached until the device starts again.</summary>
        public static void Detach()
        {
            Stop();
            UsbController.GetControllers()[0].Status = StateDetached;
        }

        /// <summary>Waits until the PC has taken all that the stream wrote, or the port stops.</summary>
        internal static void Flush_Helper(int streamIndex)
        {
            lock (sync)
            {
                while (running && toPc[streamIndex].Count > 0) Monitor.Wait(sync);
            }
        }

        /// <summary>The control endpoint's packet size, a property of the board's USB controller.</summary>
        internal static byte _Get_bMaxPacketSize0()
        {
            return 64;
        }

        /// <summary>Endpoint 0, the control endpoint, is the only one in use before a device reserves its own.</summary>
        internal static ushort GetEndpointMap()
        {
            return 0x0001;
        }

        internal static int Read_Helper(int streamIndex, byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (!running) return 0;
                int moved = 0;
                while (moved < count && fromPc[streamIndex].Count > 0) buffer[offset + moved++] = fromPc[streamIndex].Dequeue();
                return moved;
            }
        }

        internal static int Write_Helper(int streamIndex, byte[] buffer, int offset, int count)
        {
            lock (sync)
            {
                if (!running) return 0;
                byte[] transfer = new byte[count];
                global::System.Array.Copy(buffer, offset, transfer, 0, count);
                toPc[streamIndex].Enqueue(transfer);
                return count;
            }
        }
    }
}
