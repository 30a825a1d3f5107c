using System.Threading;
using System.Runtime.CompilerServices;
using RENVABEX.Premium.System;

namespace RENVABEX.Premium.USBHost   {
    /// <summary>Provides data for the USBH_Joystick.JoystickButtonDown, USBH_Joystick.JoystickButtonUp, USBH_Joystick.JoystickMove and USBH_Joystick.JoystickWheel events.</summary>
    public class USBH_JoystickEventArgs {
        /// <summary>Gets which Joystick button was pressed.</summary>
        public int ChangedButton;
        /// <summary>Gets the state of the button.</summary>
        public USBH_JoystickButtonState ButtonState;
    }

    /// <summary>Specifies the possible values when a joystick cursor moves.</summary>
    public class USBH_JoystickCursor {
        /// <summary>Specifies the X axis position of the joystick cursor.</summary>
        public int X;
        /// <summary>Specifies the Y axis position of the joystick cursor.</summary>
        public int Y;
    }

    /// <summary>Encapsulates the USB joystick.</summary>
    public class USBH_Joystick : USBH_Device {
        private uint joyID;
        /// <summary>Retrieves the device capabilities.</summary>
        public readonly USBH_JoystickCapabilities Capabilities;

        private ThreadPriority deviceThreadPriority = ThreadPriority.Highest;
        private Thread deviceThread;
        private uint buttons = 0;
        private bool terminateThread = false;

        /// <summary>Hat switch state.</summary>
        public USBH_JoystickHatSwitch HatSwitch;

        /// <summary>Position of the first joystick axis pair.</summary>
        public USBH_JoystickCursor Cursor = new USBH_JoystickCursor();
        /// <summary>Position of the second joystick axis pair.</summary>
        public USBH_JoystickCursor Cursor2 = new USBH_JoystickCursor();

        /// <summary>Return a specific button state.</summary>
        /// <param name="buttonNumber">The button to check.</param>
        /// <returns>The button state.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern USBH_JoystickButtonState GetButtonState(int buttonNumber);

        /// <summary>Gets and sets the internal usb thread priority.</summary>
        public ThreadPriority InternalThreadPriority {
            set { deviceThreadPriority = value; if (deviceThread != null) deviceThread.Priority = deviceThreadPriority; }
            get { return deviceThreadPriority; }
        }

        /// <summary>Sets the x, y cursor joystick axis boundaries.</summary>
        /// <param name="minX">Minimum X value.</param>
        /// <param name="maxX">Maximum X value.</param>
        /// <param name="minY">Minimum Y value.</param>
        /// <param name="maxY">Maximum Y value.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursorBounds(int minX, int maxX, int minY, int maxY);

        /// <summary>Sets the x, y cursor 2 joystick axis boundaries.</summary>
        /// <param name="minX">Minimum X value.</param>
        /// <param name="maxX">Maximum X value.</param>
        /// <param name="minY">Minimum Y value.</param>
        /// <param name="maxY">Maximum Y value.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursor2Bounds(int minX, int maxX, int minY, int maxY);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Joystick();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void Init(uint id, byte interfaceIndex);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool Process(out int cx, out int cy, out int cx2, out int cy2, out byte hs, out uint bt);

        private static void _Dummy(USBH_Joystick sender, USBH_JoystickEventArgs args) { }
        private USBH_JoystickEventHandler __Disconnected = new USBH_JoystickEventHandler(_Dummy);
        private USBH_JoystickEventHandler __JoystickUp = new USBH_JoystickEventHandler(_Dummy);
        private USBH_JoystickEventHandler __JoystickDown = new USBH_JoystickEventHandler(_Dummy);
        private USBH_JoystickEventHandler __JoystickCursorMove = new USBH_JoystickEventHandler(_Dummy);
        private USBH_JoystickEventHandler __JoystickCursor2Move = new USBH_JoystickEventHandler(_Dummy);
        private USBH_JoystickEventHandler __HatSwitchPress = new USBH_JoystickEventHandler(_Dummy);

        /// <summary>Occurs when the USB device is disconnected.</summary>
        public event USBH_JoystickEventHandler Disconnected {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __Disconnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __Disconnected -= value; }
        }
        /// <summary>Occurs when the USB Joystick button down events occurs.</summary>
        public event USBH_JoystickEventHandler JoystickButtonDown {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __JoystickDown += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __JoystickDown -= value; }
        }
        /// <summary>Occurs when the USB Joystick button up events occurs.</summary>
        public event USBH_JoystickEventHandler JoystickButtonUp {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __JoystickUp += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __JoystickUp -= value; }
        }
        /// <summary>Occurs when the USB Joystick move events occurs.</summary>
        public event USBH_JoystickEventHandler JoystickXYMove {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __JoystickCursorMove += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __JoystickCursorMove -= value; }
        }
        /// <summary>Occurs when the USB second Joystick axis move events occurs.</summary>
        public event USBH_JoystickEventHandler JoystickXY2Move {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __JoystickCursor2Move += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __JoystickCursor2Move -= value; }
        }
        /// <summary>Occurs when the USB Joystick hat switch events occurs.</summary>
        public event USBH_JoystickEventHandler HatSwitchPress {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { __HatSwitchPress += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { __HatSwitchPress -= value; }
        }


        /// <summary>Initializes a new instance of the USBH_Joystick class.</summary>
        /// <param name="device">The USB joystick device.</param>
        public USBH_Joystick(USBH_Device device) : base(device) {
            deviceThread = new Thread(DeviceThreadMethod);
            deviceThread.Priority = deviceThreadPriority;
            Init(ID, INTERFACE_INDEX);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
            Cursor.X = 0;
            Cursor.Y = 0;
            Cursor2.X = 0;
            Cursor2.Y = 0;
            HatSwitch = USBH_JoystickHatSwitch.Direction_None;
            deviceThread.Start();
        }

        private void USBHostController_DeviceDisconnectedEvent(USBH_Device device) {
            if (device.ID == ID) {
                USBHostController.DeviceDisconnectedEvent -= USBHostController_DeviceDisconnectedEvent;
                
                if(deviceThread != null) {
                    terminateThread = true;
                    deviceThread = null;
                }

                __Disconnected(this, null);

                // The device thread may still be raising an event, so each handler field goes
                // back to the no-op delegate rather than null.
                __JoystickDown = new USBH_JoystickEventHandler(_Dummy);
                __JoystickUp = new USBH_JoystickEventHandler(_Dummy);
                __JoystickCursorMove = new USBH_JoystickEventHandler(_Dummy);
                __JoystickCursor2Move = new USBH_JoystickEventHandler(_Dummy);
                __HatSwitchPress = new USBH_JoystickEventHandler(_Dummy);

                __Disconnected = null;
            }
        }

        private void DeviceThreadMethod() {
            uint b;
            uint old;
            USBH_JoystickEventArgs args = new USBH_JoystickEventArgs();

            while (!terminateThread) {
                Thread.Sleep(10);
                int cx, cy, cx2, cy2;
                byte hs;

                if (Process(out cx, out cy, out cx2, out cy2, out hs, out b)) {
                    if(cx != Cursor.X || cy != Cursor.Y) {
                        Cursor.X = cx; 
                        Cursor.Y = cy;
                        __JoystickCursorMove(this, null);
                    }

                    if(cx2 != Cursor2.X || cy2 != Cursor2.Y) {
                        Cursor2.X = cx2; 
                        Cursor2.Y = cy2;
                        __JoystickCursor2Move(this, null);
                    }

                    if((byte)HatSwitch != hs) {
                        HatSwitch = (USBH_JoystickHatSwitch)hs;
                        __HatSwitchPress(this, null);
                    }

                    if (b != buttons) {
                        old = buttons;
                        buttons = b;

                        for (int i = 0; i < 32; ++i) {
                            if ((old & (1 << i)) != (b & (1 << i))) {
                                if ((b & (1 << i)) != 0) {
                                    args.ChangedButton = i;
                                    args.ButtonState = USBH_JoystickButtonState.Pressed;
                                    __JoystickDown(this, args);
                                } else {
                                    args.ChangedButton = i;
                                    args.ButtonState = USBH_JoystickButtonState.Released;
                                    __JoystickUp(this, args);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
