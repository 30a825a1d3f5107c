using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RENVABEX.Premium.System;

namespace RENVABEX.Premium.USBHost   {
    /// <summary>Specifies the possible values when a mouse moves.</summary>
    public class USBH_MouseDeltaPosition {
        /// <summary>Specifies the X axis position of the mouse.</summary>
        public int X;
        /// <summary>Specifies the Y axis position of the mouse.</summary>
        public int Y;
        /// <summary>Specifies the Scroll wheel position of the mouse.</summary>
        public int ScrollWheelValue;
    }

    /// <summary>Specifies the possible values when a mouse cursor moves.</summary>
    public class USBH_MouseCursor {
        /// <summary>Specifies the X axis position of the mouse cursor.</summary>
        public int X;
        /// <summary>Specifies the Y axis position of the mouse cursor.</summary>
        public int Y;
    }

    /// <summary>Provides data for the USBH_Mouse.MouseDown, USBH_Mouse.MouseUp, USBH_Mouse.MouseMove and USBH_Mouse.MouseWheel events.</summary>
    public class USBH_MouseEventArgs {
        /// <summary>Gets which mouse button was pressed.</summary>
        public USBH_MouseButton ChangedButton;
        /// <summary>Gets the state of the mouse button.</summary>
        public USBH_MouseButtonState ButtonState;
        /// <summary>Gets the mouse position.</summary>
        public USBH_MouseDeltaPosition DeltaPosition = new USBH_MouseDeltaPosition();
    }

    /// <summary>Encapsulates the USB mouse.</summary>
    public class USBH_Mouse : USBH_Device {
        private uint mouseID;
        private ThreadPriority deviceThreadPriority = ThreadPriority.Highest;
        private Thread deviceThread;
        private uint buttons = 0;
        private bool terminateThread = false;

        /// <summary>Left button state.</summary>
        public USBH_MouseButtonState LeftButton;
        /// <summary>Right button state.</summary>
        public USBH_MouseButtonState RightButton;
        /// <summary>Middle button state.</summary>
        public USBH_MouseButtonState MiddleButton;
        /// <summary>XButton1 state.</summary>
        public USBH_MouseButtonState XButton1;
        /// <summary>XButton2 state.</summary>
        public USBH_MouseButtonState XButton2;

        /// <summary>Gets and sets the internal usb thread priority.</summary>
        public ThreadPriority InternalThreadPriority {
            get { return deviceThreadPriority; }
            set { deviceThreadPriority = value; if (deviceThread != null) deviceThread.Priority=deviceThreadPriority; }
        }

        /// <summary>Gets the mouse cursor position.</summary>
        public USBH_MouseCursor Cursor = new USBH_MouseCursor();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void MouseInit(uint id, byte INTERFACE_INDEX);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Mouse();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Scale(float value);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursorBounds(int minX, int maxX, int minY, int maxY);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SetCursor(int X, int Y);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool Process(out int dx, out int dy, out int dw, out int cx, out int cy, out uint bt);

        private static void _Dummy( USBH_Mouse m, USBH_MouseEventArgs args ) { }

        private USBH_MouseEventHandler __Disconnected = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler __MouseDown = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler __MouseUp = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler __MouseMove = new USBH_MouseEventHandler(_Dummy);
        private USBH_MouseEventHandler __MouseWheel = new USBH_MouseEventHandler(_Dummy);
        /// <summary>Occurs when the USB device is disconnected.</summary>
        public event USBH_MouseEventHandler Disconnected { [MethodImpl(MethodImplOptions.Synchronized)] add { __Disconnected += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { __Disconnected -= value; } }
        /// <summary>Occurs when the USB Mouse down events occurs.</summary>
        public event USBH_MouseEventHandler MouseDown { [MethodImpl(MethodImplOptions.Synchronized)] add { __MouseDown += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { __MouseDown -= value; } }
        /// <summary>Occurs when the USB Mouse up events occurs.</summary>
        public event USBH_MouseEventHandler MouseUp { [MethodImpl(MethodImplOptions.Synchronized)] add { __MouseUp += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { __MouseUp -= value; } }
        /// <summary>Occurs when the USB Mouse move events occurs.</summary>
        public event USBH_MouseEventHandler MouseMove { [MethodImpl(MethodImplOptions.Synchronized)] add { __MouseMove += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { __MouseMove -= value; } }
        /// <summary>Occurs when the USB Mouse wheel events occurs.</summary>
        public event USBH_MouseEventHandler MouseWheel { [MethodImpl(MethodImplOptions.Synchronized)] add { __MouseWheel += value; } [MethodImpl(MethodImplOptions.Synchronized)] remove { __MouseWheel -= value; } }

        /// <summary>Initialize the USB mouse.</summary>
        /// <param name="mouse">Mouse device.</param>
        public USBH_Mouse( USBH_Device mouse ): base(mouse) {
            deviceThread = new Thread(DeviceThreadMethod);
            deviceThread.Priority = deviceThreadPriority;
            MouseInit(ID, INTERFACE_INDEX);
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
            Cursor.X = 0;
            Cursor.Y = 0;
            deviceThread.Start();
        }
        
        void USBHostController_DeviceDisconnectedEvent(USBH_Device device) {
            if (device.ID == ID) {
                USBHostController.DeviceDisconnectedEvent -= USBHostController_DeviceDisconnectedEvent;
                
                if(deviceThread != null) {
                    terminateThread = true;
                    deviceThread = null;
                }

                __Disconnected(this, null);

                // The device thread may still be raising an event, so each handler field goes
                // back to the no-op delegate rather than null.
                __MouseDown = new USBH_MouseEventHandler(_Dummy);
                __MouseUp = new USBH_MouseEventHandler(_Dummy);
                __MouseMove = new USBH_MouseEventHandler(_Dummy);
                __MouseWheel = new USBH_MouseEventHandler(_Dummy);

                __Disconnected = null;
            }
        }

        private void DeviceThreadMethod() {
            int i, v;
            uint b, old;
            USBH_MouseEventArgs args = new USBH_MouseEventArgs();

            while (!terminateThread) {
                Thread.Sleep(10);

                if (Process(out args.DeltaPosition.X, out args.DeltaPosition.Y, out args.DeltaPosition.ScrollWheelValue, out Cursor.X, out Cursor.Y, out b))
                {
                    if (args.DeltaPosition.X != 0 || args.DeltaPosition.Y != 0)
                        __MouseMove(this, args);

                    if (args.DeltaPosition.ScrollWheelValue != 0)
                        __MouseWheel(this, args);

                    if (b != buttons) {
                        old = buttons;
                        buttons = b;

                        for (i = 0; i < 5; ++i) {
                            v = (int)((b >> i) & 1);
                            if (((old >> i) & 1) != v) {
                                switch (i) {
                                    case 0: LeftButton = (USBH_MouseButtonState)v; break;
                                    case 1: RightButton = (USBH_MouseButtonState)v; break;
                                    case 2: MiddleButton = (USBH_MouseButtonState)v; break;
                                    case 3: XButton1 = (USBH_MouseButtonState)v; break;
                                    case 4: XButton2 = (USBH_MouseButtonState)v; break;
                                }

                                if (v != 0) {
                                    args.ChangedButton = (USBH_MouseButton)i;
                                    args.ButtonState = USBH_MouseButtonState.Pressed;
                                    __MouseDown(this, args);
                                    
                                } else {
                                    args.ChangedButton = (USBH_MouseButton)i;
                                    args.ButtonState = USBH_MouseButtonState.Released;
                                    __MouseUp(this, args);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
