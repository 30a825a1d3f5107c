/*
 * Presents the board as a HID joystick with 32 buttons, an eight-direction hat switch and four
 * 16-bit axes. The constructor reserves one interrupt IN endpoint, adds the HID interface with its
 * class descriptor and report descriptor, and opens a write-only stream. Every setter changes one
 * field of a single 13-byte report kept between calls and then sends the whole report. Fields not
 * touched therefore keep their last value.
 */
using System;
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;
using RENVABEX.Premium.IO;

namespace RENVABEX.Premium.USBClient
{

    public class USBC_Joystick
    {
        const byte INTERFACE_CLASS_HID = 0x03;
        const byte DESC_TYPE_HID = 0x21;

        /// <summary>
        /// Byte offsets into joystickReport follow the report descriptor. Bytes 0-3 hold the 32
        /// button bits and byte 4 holds the hat. X, Y, Z and Rz take two bytes each at 5, 7, 9 and
        /// 11, giving 4 + 1 + 8 = 13 bytes.
        /// </summary>
        const int REPORT_FIELD_BT = 0;
        const int REPORT_FIELD_HS = 4;
        const int REPORT_FIELD_X = 5;
        const int REPORT_FIELD_Y = 7;
        const int REPORT_FIELD_Z = 9;
        const int REPORT_FIELD_ZR = 11;

        USBC_Stream stream;
        /// <summary>
        /// The report persists between calls, and its length must equal the 13 bytes the descriptor
        /// declares.
        /// </summary>
        byte[] joystickReport = new byte[13];
        /// <summary>
        /// Button bits are kept here and copied into bytes 0-3 on every button change. Bit n
        /// corresponds to button n + 1 in the descriptor.
        /// </summary>
        UInt32 buttons = 0;

        /// <summary>
        /// Values 0-7 are the eight directions clockwise from up. The value 8 lies outside the
        /// descriptor's logical maximum of 7, and with the Null input flag it reports no direction.
        /// </summary>
        public enum HatSwitchDirection : byte
        {
            Direction_Up = 0x00,
            Direction_UpRight = 0x01,
            Direction_Right = 0x02,
            Direction_DownRight = 0x03,
            Direction_Down = 0x04,
            Direction_DownLeft = 0x05,
            Direction_Left = 0x06,
            Direction_UpLeft = 0x07,
            Direction_None = 0x08,
        }

        static byte[] joystickReportDescriptorPayload = {   0x05, 0x01,          // USAGE_PAGE (Generic Desktop)
                                                            0x09, 0x04,          // USAGE (Joystick)
                                                            0xa1, 0x01,          // COLLECTION (Application)
                                                            0x05, 0x01,          //   USAGE_PAGE (Generic Desktop)
                                                            0x09, 0x01,          //   USAGE (Pointer)
                                                            0xa1, 0x00,          //   COLLECTION (Physical)
                                                            0x05, 0x09,          //   USAGE_PAGE (button)
                                                            0x19, 0x01,          //   USAGE_MINIMUM (button 1)
                                                            0x29, 0x20,          //   USAGE_MAXIMUM (button 32),
                                                            0x15, 0x00,          //   LOGICAL_MINIMUM (0)
                                                            0x25, 0x01,          //   LOGICAL_MAXIMUM (1)
                                                            0x75, 0x01,          //   REPORT_SIZE (1)
                                                            0x95, 0x20,          //   REPORT_COUNT (32)
                                                            0x81, 0x02,          //   INPUT (Data,Var,Abs)
                                                            0x05, 0x01,          //   USAGE_PAGE (Generic Desktop)
                                                            0x09, 0x39,          //   USAGE (Hat Switch)
                                                            0x25, 0x07,          //   LOGICAL_MAXIMUM (7)
                                                            0x35, 0x00,          //   PHYSICAL_MINIMUM (0)
                                                            0x46, 0x3B, 0x01,    //   PHYSICAL_MAXIMUM (315)
                                                            0x66, 0x14, 0x00,    //   UNIT (Degrees)
                                                            0x75, 0x08,          //   REPORT_SIZE (8)
                                                            0x95, 0x01,          //   REPORT_COUNT (1)
                                                            0x81, 0x42,          //   INPUT (Data,Var,Abs,Null)
                                                            0x09, 0x30,          //   USAGE (X)
                                                            0x09, 0x31,          //   USAGE (Y)
                                                            0x09, 0x32,          //   USAGE (Z)
                                                            0x09, 0x35,          //   USAGE (Rz)
                                                            0x16, 0x00, 0x80,    //   LOGICAL_MINIMUM (-32768)
                                                            0x26, 0xFF, 0x7F,    //   LOGICAL_MAXIMUM (32767)
                                                            0x47, 0xFF, 0xFF, 0x00, 0x00,    //   PHYSICAL_MAXIMUM (65535)
                                                            0x66, 0x00, 0x00,    //   UNIT
                                                            0x75, 0x10,          //   REPORT_SIZE (16)
                                                            0x95, 0x04,          //   REPORT_COUNT (4)
                                                            0x81, 0x02,          //   INPUT (Data,Var,Abs)
                                                            0xc0, 0xc0  }; //End of report descriptor

        /// <summary>
        /// Only the low byte of the report descriptor length is stored and the high byte is fixed
        /// at 0, so the report descriptor must stay under 256 bytes.
        /// </summary>
        static byte[] joystickClassDescriptorPayload = { 0x01, 0x01, 0x00, 0x01, 0x22, (byte)joystickReportDescriptorPayload.Length, 0x00 }; //HID, HID version, local country code 0x00 = not supported, number of (ADDITIONAL!!) descriptors, descriptor type = report, low/high size of report desc

        public USBC_Joystick(USBC_Device device, string interfaceName)
        {
            // This endpoint carries input reports to the host. It becomes the stream's write
            // endpoint below.
            byte writeEP = device.ReserveNewEndpoint();
            // The attribute value 0x03 selects an interrupt endpoint.
            UsbClient.Configuration.Endpoint[] endpoints = new UsbClient.Configuration.Endpoint[] { new UsbClient.Configuration.Endpoint(writeEP, (byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x03)) };
            endpoints[0].bInterval = 10;
            // A 16-byte packet holds the whole 13-byte report at once.
            endpoints[0].wMaxPacketSize = 16;

            UsbClient.Configuration.UsbInterface usbInterface = new UsbClient.Configuration.UsbInterface(0, endpoints);
            usbInterface.bInterfaceClass = INTERFACE_CLASS_HID;
            usbInterface.bInterfaceSubClass = 0x00; //No boot device
            usbInterface.bInterfaceProtocol = 0x00; //No protocol
            usbInterface.classDescriptors = new UsbClient.Configuration.ClassDescriptor[] { new UsbClient.Configuration.ClassDescriptor(DESC_TYPE_HID, joystickClassDescriptorPayload) };

            // Answers the host's request for the report descriptor. 0x2200 puts report descriptor
            // type 0x22 in the high byte and index 0 in the low byte.
            UsbClient.Configuration.GenericDescriptor genericDescriptor = new UsbClient.Configuration.GenericDescriptor((byte)(UsbClient.Configuration.Endpoint.ADDRESS_DIRECTION_IN | 0x01), 0x2200, joystickReportDescriptorPayload);

            byte idx = device.AddInterface(usbInterface, interfaceName);

            device.AddDescriptor(genericDescriptor);

            // wIndex needs the interface number, which exists only after AddInterface has run.
            genericDescriptor.wIndex = idx;

            // There is no read endpoint, so 0 is packed into the high nibble of this stream's
            // streamMap byte.
            stream = device.CreateUSBStream(writeEP, USBC_Stream.NullEndpoint);
            // The short timeout bounds each setter when the host is not polling. In that case
            // Write returns fewer bytes than the report length, and the setters ignore that count.
            stream.WriteTimeout = 20;

            joystickReport[REPORT_FIELD_HS] = (byte)HatSwitchDirection.Direction_None; // let's set the hat switch to "none pressed" state by default
        }

        // v is between -32768 and 32767 inclusively
        public void SetXAxis(int v)
        {
            if (v < -32768 || v > 32767) throw new ArgumentException();
            // The cast keeps the two's complement bits, and only the low two bytes are inserted.
            // So -1 is stored as 0xFFFF and 32767 as 0x7FFF; the other axis setters work the same
            // way.
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_X, 2, (UInt32)v);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        // v is between -32768 and 32767 inclusively
        public void SetYAxis(int v)
        {
            if (v < -32768 || v > 32767) throw new ArgumentException();
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_Y, 2, (UInt32)v);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        // v is between -32768 and 32767 inclusively
        public void SetZAxis(int v)
        {
            if (v < -32768 || v > 32767) throw new ArgumentException();
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_Z, 2, (UInt32)v);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        // v is between -32768 and 32767 inclusively
        public void SetZRotation(int v)
        {
            if (v < -32768 || v > 32767) throw new ArgumentException();
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_ZR, 2, (UInt32)v);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        public void SetHatSwitch(HatSwitchDirection direction)
        {
            // The enum value is stored as is, with no range check.
            joystickReport[REPORT_FIELD_HS] = (byte)direction;
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        public void ButtonDown(int buttonIndex) //buttonIndex is 0 to 31
        {
            if (buttonIndex < 0 || buttonIndex > 31) throw new ArgumentException();
            // For buttonIndex 3 the mask is 0x08. Pressing an already pressed button leaves
            // buttons unchanged but still sends a report.
            buttons |= (UInt32)(1 << buttonIndex);
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_BT, 4, buttons);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }

        public void ButtonUp(int buttonIndex) //buttonIndex is 0 to 31
        {
            if (buttonIndex < 0 || buttonIndex > 31) throw new ArgumentException();
            // Clears only the given bit, so other pressed buttons stay in the report.
            buttons &= ~(UInt32)(1 << buttonIndex);
            Microsoft.SPOT.Hardware.Utility.InsertValueIntoArray(joystickReport, REPORT_FIELD_BT, 4, buttons);
            stream.Write(joystickReport, 0, joystickReport.Length);
        }
    }
}
