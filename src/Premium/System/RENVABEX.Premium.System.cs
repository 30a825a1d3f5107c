/*
 * Declares the public types shared across this library. These are enums for the system model, USB
 * host device kinds, network interfaces, protection levels and bitmap pixel formats, plus an
 * immutable USB device record and thin wrappers around native calls. The typed Util overloads cast
 * their enum arguments to byte and forward to InternalCall externs, so callers use named values
 * while the runtime receives raw bytes. CRC exposes two native checksum routines over a span of a
 * byte array.
 */
using System.Runtime.CompilerServices;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.System
{
    public enum SystemModelType : byte
    {
        EMX = 0,
    }
    /// <summary>
    /// Immutable description of one USB host device: every field is readonly and is set only by a
    /// constructor.
    /// </summary>
    public class USBH_Device
    {
        public readonly uint ID;
        public readonly byte INTERFACE_INDEX;
        public readonly USBH_DeviceType TYPE;
        public readonly ushort VENDOR_ID;
        public readonly ushort PRODUCT_ID;
        public readonly byte PORT_NUMBER;

        public USBH_Device(uint ID, byte INTERFACE_INDEX, USBH_DeviceType TYPE,
            ushort VENDOR_ID, ushort PRODUCT_ID, byte PORT_NUMBER)
        {
            this.ID = ID;
            this.INTERFACE_INDEX = INTERFACE_INDEX;
            this.TYPE = TYPE;
            this.VENDOR_ID = VENDOR_ID;
            this.PRODUCT_ID = PRODUCT_ID;
            this.PORT_NUMBER = PORT_NUMBER;
        }

        /// <summary>
        /// Copies all six fields; a null argument throws NullReferenceException on the first field
        /// read.
        /// </summary>
        public USBH_Device(USBH_Device device)
        {
            this.ID = device.ID;
            this.INTERFACE_INDEX = device.INTERFACE_INDEX;
            this.TYPE = device.TYPE;
            this.VENDOR_ID = device.VENDOR_ID;
            this.PRODUCT_ID = device.PRODUCT_ID;
            this.PORT_NUMBER = device.PORT_NUMBER;
        }
    }
    public enum USBH_DeviceType : byte
    {
        /// <summary>
        /// Only Unknown has an explicit value and the rest count up from it, as the trailing
        /// numbers record, so inserting a member shifts every later value.
        /// </summary>
        Unknown = 0,
        Hub, //1
        HID, //2
        Mouse, //3
        Keyboard, //4
        Joystick, //5
        MassStorage, //6
        Printer, //7
        Serial_FTDI, //8
        Serial_Prolific, //9
        Serial_Prolific2, //10
        Serial_SiLabs, //11
        Serial_CDC, //12
        Serial_Sierra_C885, //13
        Sierra_Installer, //14
        Video, //15
        Webcamera, //16
    }

    public enum NetworkInterface : byte
    {
        Built_In_Ethernet = 0,
        ENC28j60_Ethernet = 1,
        RS910_Wifi = 2,
    }
    public enum ApplicationProtectionLevel : byte
    {
        Disable = 0,
        Level_1 = 1,
        Level_2 = 2,
        Level_3 = 3,
    }
    public static partial class Util
    {
        /// <summary>
        /// Selects the output format for BitmapConvertBPP; after BPP8_RGB = 1 the values continue
        /// from 2 up to BPP16_BGR_LE at 8.
        /// </summary>
        public enum BPP_Type : byte
        {
            BPP1_x128 = 0,
            BPP8_RGB = 1,
            BPP8_RED,
            BPP8_GREEN,
            BPP8_BLUE,
            //Big endian
            BPP16_RGB_BE,//565
            //Small endian
            BPP16_RGB_LE,//565
            BPP16_BGR_BE,//565
            BPP16_BGR_LE,//565
        }

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static void SetApplicationProtection(byte level, byte[] key);
        public static void SetApplicationProtection(ApplicationProtectionLevel level, byte[] key)
        {
            // ApplicationProtectionLevel is byte-based, so this cast keeps the value unchanged;
            // for example, Level_2 passes 2.
            SetApplicationProtection((byte)level, key);
        }

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static void SetMACAddress(NetworkInterface network_interface, byte[] mac_addess);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern private static void PlayPCMAudio(byte channel, byte[] data, int offset, int count, int dataRate);

        public static void PlayPCMAudio(Microsoft.SPOT.Hardware.Cpu.AnalogOutputChannel channel, byte[] data, int offset, int count, int dataRate)
        {
            // The channel enum is narrowed to byte to match the private native signature.
            PlayPCMAudio((byte)channel, data, offset, count, dataRate);
        }
    }
    public static class CRC
    {
        /// <summary>
        /// Offset and count pick the span of the buffer to checksum, and the seed is handed
        /// unchanged to the native routine.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static ushort CRC_16_CCITT(byte[] buffer, int offset, int count, ushort seed);
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern public static uint CRC_32_IEEE_802_3(byte[] buffer, int offset, int count, uint seed);
    }
}
