/*
 * Presents the board as a boot-protocol HID mouse. Its 4-byte report is one byte of three button
 * bits followed by relative X, Y and wheel bytes. The constructor registers the interface, the HID
 * class descriptor and the report descriptor, and opens a write-only stream.
 */
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;

namespace RENVABEX.Premium.USBClient
{
    public class USBC_Mouse
    {
        const byte REPORT_SIZE = 4; // buttons, X, Y, wheel
        const byte INTERFACE_CLASS_HID = 3;
        const byte DESC_TYPE_HID = 0x21;

        static byte[] mouseReportDescriptorPayload = { 0x05, 0x01,          // USAGE_PAGE (Generic Desktop)
                                                       0x09, 0x02,          // USAGE (Mouse)
                                                       0xa1, 0x01,          // COLLECTION (Application)
                                                       0x09, 0x01,          //   USAGE (Pointer)
                                                       0xa1, 0x00,          //   COLLECTION (Physical)
                                                       0x05, 0x09,          //     USAGE_PAGE (Button)
                                                       0x19, 0x01,          //     USAGE_MINIMUM (1)
                                                       0x29, 0x03,          //     USAGE_MAXIMUM (3)
                                                       0x15, 0x00,          //     LOGICAL_MINIMUM (0)
                                                       0x25, 0x01,          //     LOGICAL_MAXIMUM (1)
                                                       0x95, 0x03,          //     REPORT_COUNT (3)
                                                       0x75, 0x01,          //     REPORT_SIZE (1)
                                                       0x81, 0x02,          //     INPUT (Data,Var,Abs)
                                                       0x95, 0x01,          //     REPORT_COUNT (1)
                                                       0x75, 0x05,          //     REPORT_SIZE (5)
                                                       0x81, 0x01,          //     INPUT (Cnst) padding
                                                       0x05, 0x01,          //     USAGE_PAGE (Generic Desktop)
                                                       0x09, 0x30,          //     USAGE (X)
                                                       0x09, 0x31,          //     USAGE (Y)
                                                       0x09, 0x38,          //     USAGE (Wheel)
                                                       0x15, 0x81,          //     LOGICAL_MINIMUM (-127)
                                                       0x25, 0x7f,          //     LOGICAL_MAXIMUM (127)
                                                       0x75, 0x08,          //     REPORT_SIZE (8)
                                                       0x95, 0x03,          //     REPORT_COUNT (3)
                                                       0x81, 0x06,          //     INPUT (Data,Var,Rel)
                                                       0xc0,                //   END_COLLECTION
                                                       0xc0 };              // END_COLLECTION

        static byte[] mouseClassDescriptorPayload = { 0x01, 0x01, 0x00, 0x01, 0x22, (byte)mouseReportDescriptorPayload.Length, 0x00 }; //HID, HID version, country code, one additional descriptor: the report descriptor and its size

        USBC_Stream stream;

        public USBC_Mouse(USBC_Device device, string interfaceName)
        {
            byte writeEP = device.ReserveNewEndpoint();

            UsbClient.Configuration.Endpoint[] endpoints = new UsbClient.Configuration.Endpoint[] { new UsbClient.Configuration.Endpoint(writeEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x03)) };
            endpoints[0].bInterval = 10;
            endpoints[0].wMaxPacketSize = REPORT_SIZE;

            UsbClient.Configuration.UsbInterface usbInterface = new UsbClient.Configuration.UsbInterface(0, endpoints);
            usbInterface.bInterfaceClass = INTERFACE_CLASS_HID;
            usbInterface.bInterfaceSubClass = 0x01; //Boot device
            usbInterface.bInterfaceProtocol = 0x02; //Mouse protocol
            usbInterface.classDescriptors = new UsbClient.Configuration.ClassDescriptor[] { new UsbClient.Configuration.ClassDescriptor(DESC_TYPE_HID, mouseClassDescriptorPayload) };

            UsbClient.Configuration.GenericDescriptor genericDescriptor = new UsbClient.Configuration.GenericDescriptor((byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x01), 0x2200, mouseReportDescriptorPayload);

            byte idx = device.AddInterface(usbInterface, interfaceName);

            device.AddDescriptor(genericDescriptor);

            genericDescriptor.wIndex = idx;

            stream = device.CreateUSBStream(writeEP, USBC_Stream.NullEndpoint);
        }
    }
}
