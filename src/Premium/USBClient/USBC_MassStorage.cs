/*
 * Sets up a bulk-only SCSI mass-storage interface on a USBC_Device, with logical units attached,
 * enabled and disabled through native calls. The constructor reserves two endpoints, adds the
 * interface, opens a stream and records an MS interface-map entry holding the LUN count and stream
 * index, so it must run before USBClientController.Start copies the device's lists.
 */
using System;
using System.Runtime.CompilerServices;
using static Microsoft.SPOT.Hardware.UsbClient.Configuration;

namespace RENVABEX.Premium.USBClient {
    public class USBC_MassStorage {
        private USBC_Stream stream;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void EnableLun(byte lunIndex);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DisableLun(byte lunIndex);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern void AttachLun_Helper(byte lunIndex, uint psID, string vendor, string product);
        public extern byte MaxSupportedLun {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        public USBC_MassStorage(USBC_Device device, string interfaceName, byte lunCount) {
            // A count equal to MaxSupportedLun is accepted; only larger counts throw.
            if (lunCount > MaxSupportedLun) throw new ArgumentException("Max LUN count is " + MaxSupportedLun);

            var epOut = device.ReserveNewEndpoint();
            var epIn = device.ReserveNewEndpoint();
            Endpoint[] endpoints = new Endpoint[] {
                new Endpoint(epIn, 0x82), //bulk, IN
                new Endpoint(epOut, 0x02), //bulk, OUT
            };

            endpoints[0].wMaxPacketSize = endpoints[1].wMaxPacketSize = 64;

            var iface = new UsbInterface(0, endpoints);
            iface.bInterfaceClass = 0x08; //Mass Storage
            iface.bInterfaceSubClass = 0x06; //SCSI Full Protocol
            iface.bInterfaceProtocol = 0x50; //BOT (bulk only transport)

            var interfaceIndex = device.AddInterface(iface, interfaceName);
            // The IN endpoint comes first here, just as the mouse passes its IN endpoint first
            // with a null second endpoint.
            stream = device.CreateUSBStream(epIn, epOut);
            device.SetInterfaceMap(interfaceIndex, USBClientController.InterfaceMapType.MS, lunCount, (byte)stream.streamIndex, 0);
        }

        public void AttachLun(byte lunIndex, IO.PersistentStorage ps, string vendor, string product) {
            AttachLun_Helper(lunIndex, ps.ID, vendor, product);
        }
    }
}
