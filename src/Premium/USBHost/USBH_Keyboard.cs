using System.Runtime.CompilerServices;
using System.Threading;
using RENVABEX.Premium.System;

using Microsoft.SPOT;

namespace RENVABEX.Premium.USBHost
{
    public class USBH_KeyboardEventArgs
    {
        public USBH_Key Key;
        public char KeyAscii;
    }

    /// <summary>
    /// The USBH_Keyboard class provides the methods to communicate with a standard USB keyboard device.
    /// </summary>
    public class USBH_Keyboard : USBH_Device
    {

        uint keyboardID;

        private Thread deviceThread;
        private bool terminateThread;
        private ThreadPriority deviceThreadPriority = ThreadPriority.Highest;
        /// <summary>Frees up the resources allocated for keyboard usage.</summary>      
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_Keyboard();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Init(uint id, byte interfaceIndex);

        /// <summary>Gets the state of a key used such as Ctrl, Alt, or Shift key.</summary>
        /// <param name="key">The enum of the key to query.</param>
        /// <returns>The current state of the key, listing all of the key down and up events.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern USBH_KeyState GetKeyState(USBH_Key key);

        /// <summary>
        ///Polls the USB device one time to determine if a key up or key down event occurred.
        /// </summary>
        /// <param name="key">returns the code of the key.</param>
        /// <param name="keyAscii">the ASCII value of the key.</param>
        /// <param name="state">the state of the key.</param>
        /// <returns>True if the transition of the key occurred at least one time, otherwise false.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern bool Process(out byte key, out char keyAscii, out byte state);
        public ThreadPriority InternalThreadPriority
        {
            get 
            {
                return deviceThreadPriority;
            }
            set
            {
                deviceThreadPriority = value;
                if (deviceThread != null)
                {
                    deviceThread.Priority = deviceThreadPriority;
                }
            }

            
        }

        static void _Dummy(USBH_Keyboard sender, USBH_KeyboardEventArgs args) { }

        USBH_KeyboardEventHandler disconnectEvent = new USBH_KeyboardEventHandler(_Dummy);
        USBH_KeyboardEventHandler keyUpEvent = new USBH_KeyboardEventHandler(_Dummy);
        USBH_KeyboardEventHandler keyDownEvent = new USBH_KeyboardEventHandler(_Dummy);
        USBH_KeyboardEventHandler charUpEvent = new USBH_KeyboardEventHandler(_Dummy);
        USBH_KeyboardEventHandler charDownEvent = new USBH_KeyboardEventHandler(_Dummy);

        /// <summary>The event points to the disconnect event handler back.</summary>
        public event USBH_KeyboardEventHandler Disconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                disconnectEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                disconnectEvent -= value;
            }
        }

        /// <summary>The event points to the key-up event handler back.</summary>
        public event USBH_KeyboardEventHandler KeyUp
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                keyUpEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                keyUpEvent -= value;
            }
        }

        /// <summary>The event points to the key-down event handler back.</summary>
        public event USBH_KeyboardEventHandler KeyDown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                keyDownEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                keyDownEvent -= value;
            }
        }

        /// <summary>The event points to the char-up event handler back.</summary>
        public event USBH_KeyboardEventHandler CharUp
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                charUpEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                charUpEvent -= value;
            }
        }

        /// <summary>The event points to the char-down event handler back.</summary>
        public event USBH_KeyboardEventHandler CharDown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                charDownEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                charDownEvent -= value;
            }
        }


        /// <summary>Constructs a new instance of the USBH_Keyboard class.</summary>
        /// <param name="device">An instance of the USB device to connect to.</param>
        public USBH_Keyboard(USBH_Device device)
            : base(device)
        {
            this.deviceThread = new Thread(DeviceThreadMethod);
            this.deviceThread.Priority = this.deviceThreadPriority;

            Init(this.ID, this.INTERFACE_INDEX);

            USBHostController.DeviceDisconnectedEvent +=new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
            deviceThread.Start();
        }



        private void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            if (device.ID == this.ID)
            {
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                if (deviceThread != null)
                {
                    terminateThread = true;
                    deviceThread = null;
                } 
                disconnectEvent(this, null);
                // The device thread may still be raising an event, so each handler field goes
                // back to the no-op delegate rather than null.
                keyDownEvent = new USBH_KeyboardEventHandler(_Dummy);
                keyUpEvent = new USBH_KeyboardEventHandler(_Dummy);
                charDownEvent = new USBH_KeyboardEventHandler(_Dummy);
                charUpEvent = new USBH_KeyboardEventHandler(_Dummy);
                disconnectEvent = null;
            }


        }

        private void DeviceThreadMethod()
        {
            USBH_KeyboardEventArgs args = new USBH_KeyboardEventArgs();
            byte key;
            char keyAscii;
            byte state;

            while (!terminateThread)
            {
                Thread.Sleep(10);
                if (Process(out key, out keyAscii, out state))
                {
                    args.Key = (USBH_Key)key;
                    args.KeyAscii = keyAscii;

                    if (state == (byte)USBH_KeyState.Down)
                    {
                        keyDownEvent(this, args);
                        if (args.KeyAscii != 0)
                            charDownEvent(this, args);
                    }
                    else if (state == (byte)USBH_KeyState.Up)
                    {
                        keyUpEvent(this, args);
                        if (args.KeyAscii != 0)
                            charUpEvent(this, args);
                    }
                }
            }
        }


    }
}
