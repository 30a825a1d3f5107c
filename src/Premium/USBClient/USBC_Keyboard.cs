/*
 * Presents the board as a boot-protocol HID keyboard. Its 8-byte report is one modifier bitmap
 * byte followed by seven key slots. The constructor registers the interface, the HID class
 * descriptor and the report descriptor, and opens a write-only stream. KeyDown and KeyUp edit the
 * shared kbReport and send the whole report each time, so the host always sees the current set of
 * held keys.
 */
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;
using RENVABEX.Premium.IO;

namespace RENVABEX.Premium.USBClient
{
    public class USBC_Keyboard
    {
        const byte MAX_KEYS = 7; // key slots following the modifier byte
        const byte INTERFACE_CLASS_HID = 3;
        const byte DESC_TYPE_HID = 0x21;

        static byte[] kbReportDescriptorPayload = { 0x05, 0x01,          // USAGE_PAGE (Generic Desktop)
                                                    0x09, 0x06,          // USAGE (Keyboard)
                                                    0xa1, 0x01,          // COLLECTION (Application)
                                                    0x05, 0x07,          //   USAGE_PAGE (Keyboard)
                                                    0x19, 0xe0,          //   USAGE_MINIMUM (224)
                                                    0x29, 0xe7,          //   USAGE_MAXIMUM (231)
                                                    0x15, 0x00,          //   LOGICAL_MINIMUM (0)
                                                    0x25, 0x01,          //   LOGICAL_MAXIMUM (1)
                                                    0x75, 0x01,          //   REPORT_SIZE (1)
                                                    0x95, 0x08,          //   REPORT_COUNT (8)
                                                    0x81, 0x02,          //   INPUT (Data,Var,Abs)
                                                    0x95, 7,             //   REPORT_COUNT (7)
                                                    0x75, 0x08,          //   REPORT_SIZE (8)
                                                    0x15, 0x00,          //   LOGICAL_MINIMUM (0)
                                                    0x26, 0xff, 0x00,    //   LOGICAL_MAXIMUM (255)
                                                    0x05, 0x07,          //   USAGE_PAGE (Keyboard)
                                                    0x19, 0x00,          //   USAGE_MINIMUM (0)
                                                    0x2a, 0xff, 0x00,    //   USAGE_MAXIMUM (255)
                                                    0x81, 0x00,          //   INPUT (Data,Ary,Abs)
                                                    0xc0 }; //End of report descriptor

        /// <summary>
        /// The report descriptor length fits in the single low byte only while the descriptor stays
        /// under 256 bytes.
        /// </summary>
        static byte[] kbClassDescriptorPayload = { 0x01, 0x01, 0x00, 0x01, 0x22, (byte)kbReportDescriptorPayload.Length, 0x00 }; //HID, HID version, local country code 0x00 = not supported, number of (ADDITIONAL!!) descriptors, descriptor type = report, low/high size of report desc

        USBC_Stream stream;

        /// <summary>
        /// Byte 0 holds modifier bits for usages 0xE0-0xE7. Bytes 1-7 hold the usage codes of held
        /// keys, with 0 meaning an empty slot.
        /// </summary>
        byte[] kbReport = new byte[8];

        public USBC_Keyboard(USBC_Device device, string interfaceName)
        {
            byte writeEP = device.ReserveNewEndpoint();

            UsbClient.Configuration.Endpoint[] endpoints = new UsbClient.Configuration.Endpoint[] { new UsbClient.Configuration.Endpoint(writeEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x03)) };
            endpoints[0].bInterval = 10;
            endpoints[0].wMaxPacketSize = 8;

            UsbClient.Configuration.UsbInterface usbInterface = new UsbClient.Configuration.UsbInterface(0, endpoints);
            usbInterface.bInterfaceClass = INTERFACE_CLASS_HID;
            usbInterface.bInterfaceSubClass = 0x01; //Boot device
            usbInterface.bInterfaceProtocol = 0x01; //Keyboard protocol 
            usbInterface.classDescriptors = new UsbClient.Configuration.ClassDescriptor[] { new UsbClient.Configuration.ClassDescriptor(DESC_TYPE_HID, kbClassDescriptorPayload) };

            UsbClient.Configuration.GenericDescriptor genericDescriptor = new UsbClient.Configuration.GenericDescriptor((byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x01), 0x2200, kbReportDescriptorPayload);

            byte idx = device.AddInterface(usbInterface, interfaceName);

            device.AddDescriptor(genericDescriptor);

            genericDescriptor.wIndex = idx;

            stream = device.CreateUSBStream(writeEP, USBC_Stream.NullEndpoint);
            // The 20 ms write timeout limits how long each key call blocks if the host stops
            // polling.
            stream.WriteTimeout = 20;
        }

        /// <summary>
        /// Sends two reports, pressed and then released. A key that was already held before the
        /// call ends up released.
        /// </summary>
        public void KeyTap(USBC_Key key)
        {
            KeyDown(key);
            KeyUp(key);
        }

        public void KeyUp(USBC_Key key)
        {
            int i;
            // Modifier usages map to bit numbers, so 0xE0 clears bit 0 and 0xE5 clears bit 5.
            if ((byte)key >= 0xE0 && (byte)key <= 0xE7) // A modk key
            {
                byte bitToUnset = (byte)((byte)key - 0xE0);
                kbReport[0] &= (byte)~(1 << bitToUnset);
            }
            else {
                // Clears the first slot holding the key. If no slot holds it, the unchanged report
                // is still sent.
                for (i = 0; i < MAX_KEYS; i++)
                {
                    if (kbReport[1 + i] == (byte)key)
                    {
                        kbReport[1 + i] = 0x00;
                        break;
                    }
                }
            }
            stream.Write(kbReport, 0, kbReport.Length);
        }

        public void KeyDown(USBC_Key key)
        {
            // MAX_KEYS means there is no slot to fill. The scan keeps the last free slot it sees,
            // so with all slots empty a new key goes into slot 6, which is report byte 7.
            int freeKeyIdx = MAX_KEYS;
            int i;
            if ((byte)key >= 0xE0 && (byte)key <= 0xE7) // A modk key
            {
                byte bitToSet = (byte)((byte)key - 0xE0);
                kbReport[0] |= (byte)(1 << bitToSet);
            }
            else
            {
                for (i = 0; i < MAX_KEYS; i++)
                {
                    //if key is already pressed, do nothing
                    if (kbReport[1 + i] == (byte)key)
                    {
                        // Resetting here makes a key already in the report a no-op, even if a free
                        // slot was seen before it.
                        freeKeyIdx = MAX_KEYS;
                        break;
                    }
                    if (kbReport[1 + i] == 0x00) //Saves key index for a potentially free slot
                        freeKeyIdx = i;
                }
                // When all seven slots are full, the key is dropped but the report is still sent.
                if (freeKeyIdx < MAX_KEYS)
                {
                    kbReport[1 + freeKeyIdx] = (byte)key;
                }
            }
            stream.Write(kbReport, 0, kbReport.Length);
        }
    }
}
