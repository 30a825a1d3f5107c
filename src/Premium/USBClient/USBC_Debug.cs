/*
 * Reserves the native debug endpoints on a device and registers them as a vendor-specific
 * interface with its own stream. It checks that both the interface and the stream land at index 0.
 */
using System;
using System.Runtime.CompilerServices;
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;

namespace RENVABEX.Premium.USBClient
{
    class USBC_Debug
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static string GetDeviceName();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void GetDebugEPs(out byte writeEPNumber, out byte readEPNumber);

        public USBC_Debug(USBC_Device device)
        {
            byte read, write;
            // The fixed endpoint numbers come from the native layer. The index overload throws if
            // one is already reserved, so this must run before other classes take endpoints.
            GetDebugEPs(out write, out read);

            device.ReserveNewEndpoint(read);
            device.ReserveNewEndpoint(write);
            UsbClient.Configuration.Endpoint[] endpoints = new UsbClient.Configuration.Endpoint[] 
                                                {
                                                    new UsbClient.Configuration.Endpoint(write, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x02)), 
                                                    new UsbClient.Configuration.Endpoint(read, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_OUT | 0x02)) 
                                                };
            endpoints[0].wMaxPacketSize = 64;
            endpoints[1].wMaxPacketSize = 64;


            UsbClient.Configuration.UsbInterface ifc = new UsbClient.Configuration.UsbInterface(0, endpoints);
            ifc.bInterfaceClass = 0xFF; //custom
            ifc.bInterfaceSubClass = 0x01;
            ifc.bInterfaceProtocol = 0x01;
            // Throws unless this is the first interface added to the device, since AddInterface
            // numbers interfaces from 0.
            byte specialIdx = device.AddInterface(ifc, GetDeviceName());

            if (specialIdx != 0)
                throw new InvalidOperationException();

            // Indices 5 and 4 lie below FIRST_STRING_INDEX, so they cannot clash with the strings
            // USBC_Device numbers from 10 upward.
            device.AddDescriptor(new UsbClient.Configuration.StringDescriptor(0x05, GetDeviceName()));
            device.AddDescriptor(new UsbClient.Configuration.StringDescriptor(0x04, GetDeviceName()));

            USBC_Stream stream = device.CreateUSBStream(write, read);

            // Stream 0 is required, and any stream created earlier on the same device would push
            // this one to a higher index.
            if (stream.streamIndex != 0)
                throw new InvalidOperationException();

            device.SetInterfaceMap(specialIdx, USBClientController.InterfaceMapType.DEBUG, 0, 0, 0);
        }
    }
}
