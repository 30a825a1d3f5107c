/*
 * Turns a USBC_Device that class constructors have filled with interfaces, descriptors, strings
 * and stream and interface maps into a live USB configuration, then starts the native controller.
 * StandardDevices shows the required order: build the device, let one or more class constructors
 * reserve endpoints and add their interfaces, then call Start. Start copies the device's lists
 * into a single descriptor array once. GetState reads the first controller's status byte and casts
 * it to State.
 */
using System;
using System.Runtime.CompilerServices;
using RENVABEX.Premium.IO;
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;

namespace RENVABEX.Premium.USBClient
{
    public static class USBClientController
    {
        /// <summary>
        /// USBC_Device hands out string descriptor indices starting here. The manufacturer string
        /// is 10, the product 11 and the serial number 12, and interface names take 13 upward.
        /// </summary>
        internal const byte FIRST_STRING_INDEX = 10;

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void Init(byte[] streamMap, UInt32[] interfaceMap);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void Start();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void Stop();

        [MethodImpl(MethodImplOptions.InternalCall)]
        internal extern static void Flush_Helper(int streamIndex);

        /// <summary>
        /// Supplies the control endpoint packet size that Start writes into the device descriptor,
        /// so the value comes from the native layer rather than being fixed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern static byte _Get_bMaxPacketSize0();

        /// <summary>
        /// Returns a bit mask of endpoints already in use. USBC_Device seeds its reservation mask
        /// from it, so newly reserved endpoints skip those bits.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        internal extern static UInt16 GetEndpointMap();

        /// <summary>
        /// Read_Helper and Write_Helper move at most count bytes for one stream index and return
        /// how many moved. USBC_Stream loops over them until the transfer is done or times out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        internal extern static int Read_Helper(int streamIndex, byte[] buffer, int offset, int count);

        [MethodImpl(MethodImplOptions.InternalCall)]
        internal extern static int Write_Helper(int streamIndex, byte[] buffer, int offset, int count);

        /// <summary>
        /// Always configures the first controller returned. The device must be fully populated
        /// beforehand, because interfaces, descriptors and strings added after this call are not
        /// copied into the configuration it builds.
        /// </summary>
        public static void Start(USBC_Device device)
        {
            UsbClient.UsbController controller = UsbClient.UsbController.GetControllers()[0];
            int i, j;

            UsbClient.Configuration.DeviceDescriptor deviceDesc = new UsbClient.Configuration.DeviceDescriptor(
                device.vendorID,
                device.productID,
                device.deviceVersion);
            deviceDesc.bMaxPacketSize0 = _Get_bMaxPacketSize0();
            // BCD 0x0110 declares USB 1.1.
            deviceDesc.bcdUSB = 0x0110;
            // These indices match the ones USBC_Device's constructor gives its manufacturer,
            // product and serial number strings.
            deviceDesc.iManufacturer = USBClientController.FIRST_STRING_INDEX;
            deviceDesc.iProduct = USBClientController.FIRST_STRING_INDEX + 1;
            deviceDesc.iSerialNumber = USBClientController.FIRST_STRING_INDEX + 2;

            // Interfaces enter the configuration descriptor in the order they were added, which is
            // also their bInterfaceNumber order.
            UsbClient.Configuration.UsbInterface[] usbInterfaces = new UsbClient.Configuration.UsbInterface[device.interfaceDesc.Count];
            for (i = 0; i < device.interfaceDesc.Count; i++)
            {
                usbInterfaces[i] = (UsbClient.Configuration.UsbInterface)device.interfaceDesc[i];
            }

            UsbClient.Configuration.ConfigurationDescriptor configDesc = new UsbClient.Configuration.ConfigurationDescriptor(
                device.maxPower_mA,
                usbInterfaces
                );

            UsbClient.Configuration configuration = new UsbClient.Configuration();
            // Two extra slots hold the device and configuration descriptors, which come first.
            // Extra descriptors follow in the order they were added, then all string descriptors.
            // For StartKeyboard, one generic descriptor plus three strings (product, serial,
            // interface name) gives 1 + 3 + 2 = 6 slots.
            configuration.descriptors = new UsbClient.Configuration.Descriptor[device.desc.Count + device.strings.Count + 2];

            j = 0;
            configuration.descriptors[j++] = deviceDesc;
            configuration.descriptors[j++] = configDesc;

            for (i = 0; i < device.desc.Count; i++)
            {
                configuration.descriptors[j++] = (UsbClient.Configuration.Descriptor)device.desc[i];
            }

            for (i = 0; i < device.strings.Count; i++)
            {
                configuration.descriptors[j++] = (UsbClient.Configuration.Descriptor)device.strings[i];
            }

            // The stream and interface maps go to the native layer first, then the configuration
            // is assigned, then the controller is started.
            Init(device.streamMap, device.interfaceMap);
            controller.Configuration = configuration;
            Start();
        }
        
        #region "USB State"

        /// <summary>
        /// Values are cast straight from the controller's status byte, so each member must keep its
        /// native numeric value.
        /// </summary>
        public enum State : byte
        {
            Detached = 0x00,
            Attached = 0x01,
            Powered = 0x02,
            Default = 0x03,
            Address = 0x04,
            Running = 0x05,
            Suspended = 0x06,
            Stopped = 0xFF,
        }

        public static State GetState()
        {
            UsbClient.UsbController controller = UsbClient.UsbController.GetControllers()[0];
            return (State)(byte)controller.Status;
        }
        #endregion

        public static class StandardDevices
        {
            /// <summary>
            /// Every standard device reports this as its maximum current in mA and uses the vendor
            /// ID below.
            /// </summary>
            private const UInt16 maxPower = 250;

            private enum USB_IDs : UInt16
            {
                VID_RENVABEX = 0x1BAF,

                PID_Mouse = 0xF000,
                PID_CDC = 0xF001,
                PID_MS = 0xF002,
                PID_DEBUG_PLUS_CDC = 0xF003,
                PID_Keyboard = 0xF004,
                PID_Joystick = 0xF005,
            }

            /// <summary>
            /// Every Start method follows one pattern. It creates a device with only a product
            /// string, so the serial falls back to "0". It then constructs one class object that
            /// adds its interface and stream, and calls Start. The class object must exist before
            /// Start, because Start reads the device's lists.
            /// </summary>
            public static USBC_Mouse StartMouse()
            {
                USBC_Device device = new USBC_Device(
                    (ushort)USB_IDs.VID_RENVABEX,
                    (ushort)USB_IDs.PID_Mouse,
                    0x0100,
                    maxPower,
                    null,
                    "Mouse",
                    null);

                USBC_Mouse mouse = new USBC_Mouse(device, "Mouse");
                USBClientController.Start(device);
                return mouse;
            }

            public static USBC_Joystick StartJoystick()
            {
                USBC_Device device = new USBC_Device(
                    (ushort)USB_IDs.VID_RENVABEX,
                    (ushort)USB_IDs.PID_Joystick,
                    0x0100,
                    maxPower,
                    null,
                    "Joystick",
                    null);

                USBC_Joystick stick = new USBC_Joystick(device, "Joystick");
                USBClientController.Start(device);
                return stick;
            }

            public static USBC_Keyboard StartKeyboard()
            {
                USBC_Device device = new USBC_Device(
                   (ushort)USB_IDs.VID_RENVABEX,
                   (ushort)USB_IDs.PID_Keyboard,
                   0x0100,
                   maxPower,
                   null,
                   "Keyboard",
                   null);

                USBC_Keyboard keyboard = new USBC_Keyboard(device, "Keyboard");
                USBClientController.Start(device);
                return keyboard;
            }

            public static USBC_CDC StartCDC()
            {
                USBC_Device device = new USBC_Device(
                    (ushort)USB_IDs.VID_RENVABEX,
                    (ushort)USB_IDs.PID_CDC,
                    0x0100,
                    maxPower,
                    null,
                    "CDC VCOM",
                    null);

                USBC_CDC cdc = new USBC_CDC(device, "CDC VCOM");
                USBClientController.Start(device);
                return cdc;
            }

            /// <summary>
            /// USBC_Debug must be constructed first, because it throws unless it receives interface
            /// 0 and stream 0. The CDC interface that follows then gets interface 1 and the next
            /// free stream.
            /// </summary>
            [Obsolete("Not Supported")]
            public static USBC_CDC StartCDC_WithDebugging()
            {
                USBC_Device device = new USBC_Device(
                    (ushort)USB_IDs.VID_RENVABEX,
                    (ushort)USB_IDs.PID_DEBUG_PLUS_CDC,
                    0x0100,
                    maxPower,
                    null,
                    "NETMF Debug - CDC VCOM",
                    null);
                USBC_Debug debug = new USBC_Debug(device);
                USBC_CDC cdc = new USBC_CDC(device, "CDC VCOM");
                USBClientController.Start(device);
                return cdc;
            }

            public static USBC_MassStorage StartMassStorage()
            {
                USBC_Device device = new USBC_Device(
                    (ushort)USB_IDs.VID_RENVABEX,
                    (ushort)USB_IDs.PID_MS,
                    0x0100,
                    maxPower,
                    null,
                    "Mass Storage",
                    null);

                USBC_MassStorage ms = new USBC_MassStorage(device, "Mass Storage", 1);
                USBClientController.Start(device);
                return ms;
            }
        }

        /// <summary>
        /// Stored in the low byte of an interfaceMap entry by USBC_Device.SetInterfaceMap; Init
        /// then hands that map to the native layer.
        /// </summary>
        internal enum InterfaceMapType : byte
        {
            CDC = 0x01,
            MS = 0x02,
            DEBUG = 0x03,
        }

    }
}
