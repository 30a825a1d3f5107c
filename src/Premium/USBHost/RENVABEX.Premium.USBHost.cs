/*
 * Wraps a native USB host driver and tracks the devices it reports. USBHostController registers
 * three native interrupt events and starts the host once, either on the first DeviceConnectedEvent
 * subscription or on the first GetDevices call. It then keeps a shared list of connected
 * USBH_Device objects that is updated from those interrupts and passed to subscribers. Connect
 * events build a device from the event data plus natively queried parameters, disconnect events
 * notify subscribers and then drop the matching entries, and bad connections report a placeholder
 * device. USBH_Printer wraps a connected device, sets up native printer state, and listens for the
 * controller's disconnect so it can raise its own Disconnected event once.
 */
using System;
using System.Collections;

using System.Runtime.CompilerServices;

using System.Threading;
using RENVABEX.Premium.System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.USBHost
{

    // error codes
    public enum USBH_ERROR : uint
    {
        NoError = 0,    // no error
        DeviceBusy = 1,
        TransferError = 2,
        MaxDeviceUsage = 3,
        DeviceNotOnline = 4,
        OutOfMemory = 5,
        MaxUsbDevicesReached = 6,

        HIDParserError = 7,
        HIDParserItemNotFound = 8,

        /// <summary>
        /// The high bits group these codes into families: small values for general and HID parser
        /// errors, 0x10000000 plus an index for completion codes, and 0x20000000 plus an index for
        /// the MS_ codes.
        /// </summary>
        CompletionCode_NoError = 0x10000000,
        CompletionCode_CRC = 0x10000001,
        CompletionCode_BitStuffing = 0x10000002,
        CompletionCode_DataToggle = 0x10000003,
        CompletionCode_Stall = 0x10000004,
        CompletionCode_NoResponse = 0x10000005,
        CompletionCode_PIDCheck = 0x10000006,
        CompletionCode_PIDUnExpected = 0x10000007,
        CompletionCode_DataOverRun = 0x10000008,
        CompletionCode_DataUnderRun = 0x10000009,
        CompletionCode_BufferOverRun = 0x1000000A,
        CompletionCode_BufferUnderRun = 0x1000000B,
        CompletionCode_NotAccessed = 0x1000000C,

        CompletionCode_NotAccessedF = 0x1000000D,

        MS_Error = 0x20000000,
        MS_CSW_CommandFailed = 0x20000001,
        MS_CSW_StatusPhaseError = 0x20000002,
        MS_CSW = 0x20000003,
        MS_WrongLunNumber = 0x20000004,
        MS_WrongSignature = 0x20000005,
        MS_TagMissmatched = 0x20000006,
        MS_NotReady = 0x20000007
    };

    public static class USBHostController
    {

        /// <summary>
        /// Holds every device reported connected and not yet disconnected. The dispatcher adds and
        /// removes entries, and GetDevices hands out snapshot arrays of it.
        /// </summary>
        static ArrayList deviceList = new ArrayList();

        /// <summary>
        /// Each handler starts as _Dummy, so the dispatcher can invoke it without a null check even
        /// when nobody has subscribed. User removals never take the private dummy out.
        /// </summary>
        static USBH_DeviceConnectionEventHandler _DeviceConnectedEvent =
            new USBH_DeviceConnectionEventHandler(_Dummy);

        static USBH_DeviceConnectionEventHandler _DeviceDisconnectedEvent =
            new USBH_DeviceConnectionEventHandler(_Dummy);

        static USBH_DeviceConnectionEventHandler _DeviceBadConnectionEvent =
            new USBH_DeviceConnectionEventHandler(_Dummy);

        /// <summary>
        /// Guards the one-time native registration and InternalStart. It is set only after
        /// InternalStart returns.
        /// </summary>
        static bool isStarted = false;

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public static extern void Reset();

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public static extern USBH_ERROR GetLastError();



        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void GetDeviceParams(uint ID,
            out UInt16 VENDOR_ID, out UInt16 PRODUCT_ID, out byte PORT_NUMBER);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void InternalStart();

        /// <summary>
        /// Used as the interface index of the placeholder device raised for a bad connection.
        /// </summary>
        public const byte NO_INTERFACE_ASSOCIATED = (0xFF);

        public static event USBH_DeviceConnectionEventHandler DeviceConnectedEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                // Only the first subscriber registers all three native events with the same
                // dispatcher and starts the host. Later subscribers are only combined into the
                // handler chain.
                if (!isStarted)
                {
                    InternalEvent.RegisterEvent((uint)InternalEventID.DeviceConnected,
                         new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                    InternalEvent.RegisterEvent((uint)InternalEventID.DeviceDisconnected,
                         new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                    InternalEvent.RegisterEvent((uint)InternalEventID.DeviceBadConnection,
                         new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                    InternalStart();

                    isStarted = true;
                }

                // Combine appends after the dummy and any earlier handlers, so handlers run in
                // subscription order.
                _DeviceConnectedEvent = (USBH_DeviceConnectionEventHandler)Delegate.Combine(
                    _DeviceConnectedEvent, value);
            }

            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                _DeviceConnectedEvent = (USBH_DeviceConnectionEventHandler)Delegate.Remove(
                    _DeviceConnectedEvent, value);
            }
        }

        /// <summary>
        /// Unlike DeviceConnectedEvent, subscribing here does not start the host. These handlers
        /// fire only after DeviceConnectedEvent has been subscribed or GetDevices has been called.
        /// </summary>
        public static event USBH_DeviceConnectionEventHandler DeviceDisconnectedEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                _DeviceDisconnectedEvent = (USBH_DeviceConnectionEventHandler)Delegate.Combine(
                    _DeviceDisconnectedEvent, value);
            }

            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                _DeviceDisconnectedEvent = (USBH_DeviceConnectionEventHandler)Delegate.Remove(_DeviceDisconnectedEvent, value);
            }
        }

        public static event USBH_DeviceConnectionEventHandler DeviceBadConnectionEvent
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                _DeviceBadConnectionEvent = (USBH_DeviceConnectionEventHandler)Delegate.Combine(
                    _DeviceBadConnectionEvent, value);
            }

            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                _DeviceBadConnectionEvent = (USBH_DeviceConnectionEventHandler)Delegate.Remove(
                    _DeviceBadConnectionEvent, value);
            }
        }

        static void _Dummy(USBH_Device device)
        {
        }

        /// <summary>
        /// Runs for all three native events. It is Synchronized, so list changes here cannot
        /// interleave with the snapshot taken in GetDevices.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        static void nativeEventDispatcher_OnInterrupt(uint eventID, uint data2,
            DateTime time)
        {
            USBH_Device device;

            // The connect branch is tested with >= rather than equality, and the event ID itself
            // becomes the device ID. The other two branches match exactly.
            if (eventID >= (uint)InternalEventID.DeviceConnected)
            {

                // id
                uint id = eventID;

                // interface index
                byte interfaceIndex = (byte)data2;
                UInt16 VENDOR_ID, PRODUCT_ID;
                byte PORT_NUMBER;
                // data2 packs the interface index in its low byte and the device type in the next
                // byte. For example, 0x0301 gives interface index 1 and type byte 3.
                byte deviceType = (byte)(data2 >> 8);
                GetDeviceParams(id, out VENDOR_ID, out PRODUCT_ID, out PORT_NUMBER);

                device = new USBH_Device(id, interfaceIndex,
                    (USBH_DeviceType)deviceType,
                    VENDOR_ID, PRODUCT_ID, PORT_NUMBER);

                // The device is listed before handlers run, so a handler that calls GetDevices
                // already sees it.
                deviceList.Add(device);

                _DeviceConnectedEvent(device);

            }
            else if (eventID == (uint)InternalEventID.DeviceDisconnected)
            {
                // The try/finally still removes the matching entries if a subscriber throws. Every
                // entry whose ID matches data2 is reported, so one physical device with several
                // listed interfaces raises several events.
                try
                {
                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        device = (USBH_Device)deviceList[i];
                        if (device.ID == data2)
                        {
                            _DeviceDisconnectedEvent(device);
                        }
                    }
                }
                finally
                {
                    // Removal walks a snapshot, because removing from deviceList while indexing
                    // into it would shift later entries and skip them.
                    USBH_Device[] devs = 
                        (USBH_Device[])deviceList.ToArray(typeof(USBH_Device));
                    for (int i = 0; i < devs.Length; i++)
                    {
                        if (devs[i].ID == data2)
                        {
                            deviceList.Remove(devs[i]);
                        }
                    }
                }
            }
            else if (eventID == (uint)InternalEventID.DeviceBadConnection)
            {
                // A bad connection has no device ID, so subscribers get a placeholder: ID 0, no
                // interface, Unknown type, zero vendor and product, and the port number taken from
                // the low byte of data2.
                _DeviceBadConnectionEvent(new USBH_Device(0, NO_INTERFACE_ASSOCIATED,
                    USBH_DeviceType.Unknown, 0, 0, (byte)data2));
            }
        }

        /// <summary>
        /// Performs the same one-time startup as the DeviceConnectedEvent add accessor, then
        /// returns a copy of the list. Later connects and disconnects do not change an array
        /// already returned.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public static USBH_Device[] GetDevices()
        {
            if (!isStarted)
            {
                InternalEvent.RegisterEvent((uint)InternalEventID.DeviceConnected,
                     new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                InternalEvent.RegisterEvent((uint)InternalEventID.DeviceDisconnected,
                     new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                InternalEvent.RegisterEvent((uint)InternalEventID.DeviceBadConnection,
                     new NativeEventHandler(nativeEventDispatcher_OnInterrupt));

                InternalStart();

                isStarted = true;
            }

            return (USBH_Device[])deviceList.ToArray(typeof(USBH_Device));
        }
    }



    /// <summary>
    /// Carries no data, and the Disconnected event below passes null in its place.
    /// </summary>
    public class USBH_PrinterEventArgs
    {
        public USBH_PrinterEventArgs()
        {
        }
    }

    public class USBH_Printer : USBH_Device
    {
        uint printerID;

        /// <summary>
        /// Starts as _Dummy so that raising the event needs no null check.
        /// </summary>
        USBH_PrinterEventHandler _disconnectedEvent =
            new USBH_PrinterEventHandler(_Dummy);

        public event USBH_PrinterEventHandler Disconnected
        {
            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            add
            {
                _disconnectedEvent = (USBH_PrinterEventHandler)Delegate.Combine(
                    _disconnectedEvent, value);
            }

            [MethodImplAttribute(MethodImplOptions.Synchronized)]
            remove
            {
                _disconnectedEvent = (USBH_PrinterEventHandler)Delegate.Remove(
                    _disconnectedEvent, value);
            }

        }

        static void _Dummy(USBH_Printer sender, USBH_PrinterEventArgs args)
        {

        }

        /// <summary>
        /// The base constructor copies the device's identity, and Init then binds native printer
        /// state to that ID and interface. The printer subscribes to the controller's disconnect
        /// event only after that, so the handler always sees a set-up printer.
        /// </summary>
        public USBH_Printer(USBH_Device device)
            : base(device)
        {
            Init(ID, INTERFACE_INDEX);

            USBHostController.DeviceDisconnectedEvent +=
               new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        /// <summary>
        /// Reacts only to its own device's ID. Removing with a fresh delegate instance works
        /// because delegates compare equal by target and method.
        /// </summary>
        void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            if (device.ID == ID)
            {
                USBHostController.DeviceDisconnectedEvent -=
                    new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);

                // Raised at most once per printer, because the handler unsubscribes itself before
                // raising and clears the field afterwards.
                _disconnectedEvent(this, null);

                _disconnectedEvent = null;
            }
        }

        /// <summary>
        /// The finalizer is implemented natively.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        extern ~USBH_Printer();

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern void Init(uint id, byte interaceIndex);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern USBH_PrinterStatus GetStatus();

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        public extern void Reset();

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern int SendData_Helper(byte[] buffer, int offset, int count);

        /// <summary>
        /// Sends by calling the native helper repeatedly on the unsent remainder until all count
        /// bytes are accepted or timeout milliseconds pass; -1 means no limit. Example: count 100
        /// with the helper accepting 64 and then 36 sends from offsets 0 and 64 and returns 100.
        /// </summary>
        public int SendData(byte[] buffer, int offset, int count, int timeout)
        {
            int cb = 0;
            int elapsed;
            long start;

            start = DateTime.Now.Ticks;
            // When count is 0 the loop never runs and 0 is returned. Otherwise at least one send
            // is attempted before the timeout is checked.
            while (cb != count)
            {
                cb += SendData_Helper(buffer, offset + cb, count - cb);

                if (timeout != -1)
                {
                    // Ticks are 100 ns units, so dividing by TicksPerMillisecond yields whole
                    // milliseconds since the first attempt.
                    elapsed = (int)((DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond);

                    if (elapsed >= timeout)
                    {
                        break;
                    }
                }
                if (cb < count)
                {
                    // Yields the rest of the time slice between partial sends instead of spinning
                    // straight into the next call.
                    Thread.Sleep(0);
                }
            }

            // On timeout this can be less than count, so callers must compare it against what they
            // asked to send.
            return cb;
        }
    }


    /// <summary>
    /// Shared by the controller's connected, disconnected and bad-connection events.
    /// </summary>
    public delegate void USBH_DeviceConnectionEventHandler(USBH_Device device);


    /// <summary>
    /// The status byte is a bit set: bits 3, 4 and 5 may be set together, for example 0x18 means
    /// NoError and Selected.
    /// </summary>
    [Flags]
    public enum USBH_PrinterStatus : byte
    {
        NoError = (1 << 3),
        Selected = (1 << 4),
        PaperEmpty = (1 << 5)
    }


    [global::System.FlagsAttribute]
    public enum USBH_JoystickCapabilities : byte
    {

#pragma warning disable 1591
        /// <summary>
        /// Each capability is its own bit, so the values OR together into one byte.
        /// </summary>
        Axis_X = 1,
        Axis_Y = 2,
        Axis_X2 = 4,
        Axis_Y2 = 8,
        HatSwitch = 16,
        Buttons = 32
#pragma warning restore 1591
    }

    public enum USBH_JoystickHatSwitch : byte
    {

#pragma warning disable 1591
        /// <summary>
        /// The directions step clockwise from Up at 0 to UpLeft at 7, and 8 stands apart for no
        /// direction.
        /// </summary>
        Direction_Up = 0,
        Direction_UpRight = 1,
        Direction_Right = 2,
        Direction_DownRight = 3,
        Direction_Down = 4,
        Direction_DownLeft = 5,
        Direction_Left = 6,
        Direction_UpLeft = 7,
        Direction_None = 8
#pragma warning restore 1591
    }



    public enum USBH_JoystickButtonState : byte
    {

#pragma warning disable 1591
        Released = 0,
        Pressed = 1
#pragma warning restore 1591
    }

    public delegate void USBH_JoystickEventHandler(USBH_Joystick sender,
        USBH_JoystickEventArgs args);


    public delegate void USBH_KeyboardEventHandler(USBH_Keyboard sender,
        USBH_KeyboardEventArgs args);

    public enum USBH_KeyState : byte
    {

#pragma warning disable 1591
        /// <summary>
        /// Down and Up are separate bits rather than 0 and 1.
        /// </summary>
        Down = 0x01,
        Up = 0x02
#pragma warning restore 1591
    }



    public enum USBH_MouseButton : byte
    {

#pragma warning disable 1591
        /// <summary>
        /// The numeric values do not follow declaration order: Right is 1 and Middle is 2.
        /// </summary>
        Left = 0,
        Middle = 2,
        Right = 1,
        XButton1 = 3,
        XButton2 = 4
#pragma warning restore 1591
    }

    public enum USBH_MouseButtonState : byte
    {

#pragma warning disable 1591
        /// <summary>
        /// Pressed is 1 and Released is 0, so the state reads as a boolean bit.
        /// </summary>
        Pressed = 0x01,
        Released = 0x00
#pragma warning restore 1591
    }

    public delegate void USBH_MouseEventHandler(USBH_Mouse sender,
        USBH_MouseEventArgs args);

    public delegate void USBH_PrinterEventHandler(USBH_Printer sender,
        USBH_PrinterEventArgs args);

    public delegate void USBH_RawDeviceEventHandler(USBH_RawDevice sender,
        USBH_RawDeviceEventArgs args);

    public delegate void USBH_SerialUSBEventHandler(USBH_SerialUSB sender,
        USBH_SerialUSBEventArgs args);

    public delegate void USBH_WebcamEventHandler(USBH_Webcam sender,
        USBH_WebcamEventArgs args);



}
