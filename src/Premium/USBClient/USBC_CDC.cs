/*
 * Sets up a CDC virtual serial port on a single interface with one interrupt endpoint and a bulk
 * pair. It wraps the interface's stream with a Write that adds a zero-length write when a transfer
 * fills whole 64-byte packets.
 */
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;

namespace RENVABEX.Premium.USBClient
{
    public class USBC_CDC
    {
        USBC_Stream stream;

        /// <summary>
        /// The four payloads become type-0x24 class descriptors on the interface. cdcHeaderPayload also
        /// serves as a non-null buffer for zero-length writes.
        /// </summary>
        static byte[] cdcHeaderPayload = { 0x00, 0x09, 0x01 };
        static byte[] cdcCallManagementPayload = { 0x01, 0x03, 0x01 };
        static byte[] cdcAbstractControlPayload = { 0x02, 0x0F };
        static byte[] cdcUnionPayload = { 0x06, 0x00, 0x00 };

        public USBC_CDC(USBC_Device device, string interfaceName)
        {
            byte inputEP = device.ReserveNewEndpoint();
            byte outputEP = device.ReserveNewEndpoint();
            // Endpoints come from the lowest free bits in call order, for example 1, 2 and 3 when
            // only bit 0 is taken.
            byte interruptEP = device.ReserveNewEndpoint();

            UsbClient.Configuration.Endpoint[] endpoints = new UsbClient.Configuration.Endpoint[] {    
                new UsbClient.Configuration.Endpoint(interruptEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x03)),
                new UsbClient.Configuration.Endpoint(outputEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x02)), 
                new UsbClient.Configuration.Endpoint(inputEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_OUT | 0x02)) 
            };
            endpoints[0].wMaxPacketSize = 64;
            endpoints[0].bInterval = 0xFF;
            endpoints[1].wMaxPacketSize = 64;
            endpoints[2].wMaxPacketSize = 64;

            UsbClient.Configuration.UsbInterface usbInterface = new UsbClient.Configuration.UsbInterface(0, endpoints);
            usbInterface.bInterfaceClass = 0x02;
            usbInterface.bInterfaceSubClass = 0x02;
            usbInterface.bInterfaceProtocol = 0x01;

            usbInterface.classDescriptors = new UsbClient.Configuration.ClassDescriptor[] {
                new UsbClient.Configuration.ClassDescriptor(0x24, cdcHeaderPayload),  
                new UsbClient.Configuration.ClassDescriptor(0x24, cdcCallManagementPayload),  
                new UsbClient.Configuration.ClassDescriptor(0x24, cdcAbstractControlPayload),  
                new UsbClient.Configuration.ClassDescriptor(0x24, cdcUnionPayload),  
            };

            byte idx = device.AddInterface(usbInterface, interfaceName);
            // outputEP carries data to the host and inputEP carries data from it. With inputEP 1
            // and outputEP 2, the streamMap byte is 2 | 1 << 4 = 0x12.
            stream = device.CreateUSBStream(outputEP, inputEP);
            device.SetInterfaceMap(idx, USBClientController.InterfaceMapType.CDC, 0, 0, 0);
        }

        public int Write(byte[] buffer, int offset, int count)
        {
            int tx = stream.Write(buffer, offset, count);
            // When the bytes sent fill whole 64-byte packets (for example 128, or 0), an extra
            // zero-length write follows. USBC_Stream.Write uses a do-while, so it still calls the
            // native helper once when count is 0.
            if (tx % 64 == 0)
            {
                stream.Write(cdcHeaderPayload, 0, 0);
            }
            return tx;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public int ReadTimeout { get { return stream.ReadTimeout; } set { stream.ReadTimeout = value; } }

        public int WriteTimeout { get { return stream.WriteTimeout; } set { stream.WriteTimeout = value; } }
    }
}
