// Firmware stand-in for the natives of RENVABEX.Premium.USBHost.USBH_RawDevice (009) and its Pipe, and the
// raw device's side: its descriptors, the setup packets it got and the data of its endpoints.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using RENVABEX.Premium.USBHost;
using Host = Firmware.RENVABEX_Premium_USBHost_USBHostController;

namespace Firmware
{
    public static class RENVABEX_Premium_USBHost_USBH_RawDevice
    {
        internal class Raw
        {
            public byte[] Device = new byte[0];
            public byte[][] Configurations = new byte[0][];
            public readonly List<byte[]> Setups = new List<byte[]>();
            public readonly Dictionary<byte, List<byte>> Endpoints = new Dictionary<byte, List<byte>>();

            public List<byte> Endpoint(byte address)
            {
                List<byte> data;
                if (!Endpoints.TryGetValue(address, out data)) Endpoints[address] = data = new List<byte>();
                return data;
            }
        }

        /// <summary>The device's descriptor and its configuration descriptors (each with all that follows it).</summary>
        public static void SetDescriptors(uint id, byte[] device, params byte[][] configurations)
        {
            lock (Host.Sync)
            {
                Raw r = Host.State<Raw>(id);
                r.Device = device;
                r.Configurations = configurations;
            }
        }

        /// <summary>Returns, and takes away, the setup packets the device got: 8 bytes each, then any data sent with it.</summary>
        public static byte[][] Setups(uint id)
        {
            lock (Host.Sync)
            {
                Raw r = Host.State<Raw>(id);
                byte[][] setups = r.Setups.ToArray();
                r.Setups.Clear();
                return setups;
            }
        }

        internal static void Init(USBH_RawDevice device, uint id)
        {
            lock (Host.Sync) Host.State<Raw>(id);
        }

        /// <summary>The driver's state lives with the plugged device and goes when it is unplugged.</summary>
        internal static void Finalize(USBH_RawDevice device)
        {
        }

        /// <summary>
        /// Hands the setup packet to the device; a device-to-host request reads the device's answer into
        /// data. The device answers GET_DESCRIPTOR for its device and configuration descriptors, and
        /// stalls any other request for data.
        /// </summary>
        internal static void SendSetupTransfer(USBH_RawDevice device, byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, byte[] data, int dataOffset, int dataCount)
        {
            lock (Host.Sync)
            {
                Raw r = Host.State<Raw>(device.ID);
                bool toHost = (bmRequestType & 0x80) != 0;
                byte[] packet = new byte[8 + (toHost ? 0 : dataCount)];
                packet[0] = bmRequestType;
                packet[1] = bRequest;
                Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(packet, 2, 2, wValue);
                Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(packet, 4, 2, wIndex);
                Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(packet, 6, 2, (uint)dataCount);
                if (!toHost) global::System.Array.Copy(data, dataOffset, packet, 8, dataCount);
                r.Setups.Add(packet);
                if (!toHost) return;

                byte[] answer = null;
                int type = wValue >> 8, index = wValue & 0xFF;
                if (bmRequestType == 0x80 && bRequest == 0x06 && type == 1) answer = r.Device;
                if (bmRequestType == 0x80 && bRequest == 0x06 && type == 2 && index < r.Configurations.Length) answer = r.Configurations[index];
                if (answer == null) throw Host.Fail(USBH_ERROR.CompletionCode_Stall);
                global::System.Array.Copy(answer, 0, data, dataOffset, global::System.Math.Min(dataCount, answer.Length));
            }
        }

        internal static void SendSetupTransfer_Helper(USBH_RawDevice device, byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex)
        {
            SendSetupTransfer(device, bmRequestType, bRequest, wValue, wIndex, new byte[0], 0, 0);
        }
    }

    public static class RENVABEX_Premium_USBHost_USBH_RawDevice_Pipe
    {
        private class Opened
        {
            public uint DeviceId;
            public byte Endpoint;
        }

        private static readonly ConditionalWeakTable<USBH_RawDevice.Pipe, Opened> pipes = new ConditionalWeakTable<USBH_RawDevice.Pipe, Opened>();

        /// <summary>The device sends data on its IN endpoint (address with bit 7 set).</summary>
        public static void Send(uint id, byte endpoint, params byte[] data)
        {
            lock (Host.Sync)
            {
                Host.State<RENVABEX_Premium_USBHost_USBH_RawDevice.Raw>(id).Endpoint(endpoint).AddRange(data);
                Monitor.PulseAll(Host.Sync);
            }
        }

        /// <summary>Returns, and takes away, what the host sent to the device's OUT endpoint.</summary>
        public static byte[] Received(uint id, byte endpoint)
        {
            lock (Host.Sync)
            {
                List<byte> data = Host.State<RENVABEX_Premium_USBHost_USBH_RawDevice.Raw>(id).Endpoint(endpoint);
                byte[] taken = data.ToArray();
                data.Clear();
                return taken;
            }
        }

        internal static void Pipe_Helper(USBH_RawDevice.Pipe pipe, byte configIndex, uint deviceID, byte ep)
        {
            lock (Host.Sync) Host.State<RENVABEX_Premium_USBHost_USBH_RawDevice.Raw>(deviceID);
            pipes.AddOrUpdate(pipe, new Opened { DeviceId = deviceID, Endpoint = ep });
        }

        internal static void Finalize(USBH_RawDevice.Pipe pipe)
        {
            pipes.Remove(pipe);
        }

        /// <summary>An OUT transfer hands the data to the device; an IN transfer waits up to the timeout for the device's data.</summary>
        internal static int TransferPipe_Helper(USBH_RawDevice.Pipe pipe, byte[] buffer, int offset, int count, int transferTimeout)
        {
            Opened opened;
            pipes.TryGetValue(pipe, out opened);
            lock (Host.Sync)
            {
                List<byte> data = Host.State<RENVABEX_Premium_USBHost_USBH_RawDevice.Raw>(opened.DeviceId).Endpoint(opened.Endpoint);
                if ((opened.Endpoint & 0x80) == 0)
                {
                    for (int i = 0; i < count; i++) data.Add(buffer[offset + i]);
                    return count;
                }
                global::System.DateTime end = global::System.DateTime.Now.AddMilliseconds(transferTimeout);
                while (data.Count == 0)
                {
                    int left = transferTimeout == -1 ? Timeout.Infinite : (int)(end - global::System.DateTime.Now).TotalMilliseconds;
                    if (transferTimeout != -1 && left <= 0) return 0;
                    Monitor.Wait(Host.Sync, left);
                    data = Host.State<RENVABEX_Premium_USBHost_USBH_RawDevice.Raw>(opened.DeviceId).Endpoint(opened.Endpoint);
                }
                int n = global::System.Math.Min(count, data.Count);
                data.CopyTo(0, buffer, offset, n);
                data.RemoveRange(0, n);
                return n;
            }
        }
    }
}
