using System;
using System.Runtime.CompilerServices;
using System.Threading;
using RENVABEX.Premium.System;
using System.IO.Ports;

using Microsoft.SPOT;

namespace RENVABEX.Premium.USBHost
{
    public class USBH_SerialUSBEventArgs {}


    /// <summary>
    /// USBH_SerialUSB class provides methods to connect and communicate with a standard USB->COM port device.
    /// </summary>
    public class USBH_SerialUSB : USBH_Device
    {
        uint serialUSBID;

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Init(uint id, byte interfaceIndex, byte type, int baudrate, uint parity, int dataBits, uint stopBits);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_SerialUSB();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int Write_Helper(byte[] buffer, int offset, int count);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int Read_Helper(byte[] buffer, int offset, int count);

        /// <summary>Clears the receiving buffer</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DiscardInBuffer();

        /// <summary>Clears the transmitting buffer</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void DiscardOutBuffer();        

        /// <summary>Flushes the transmitting buffer, this method blocks until all the data is sent.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Flush();


        /// <summary>Gets or sets the Baudrate of the USB connection.</summary>
        public extern int Baudrate
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Gets or sets the DataBits of the USB connection.
        /// </summary>
        public extern int DataBits
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }


        [MethodImpl(MethodImplOptions.InternalCall)]
        extern uint GetHandshake();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void SetHandshake(uint h);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern uint GetPaity();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void SetPaity(uint p);
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern uint GetStopBits();
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void SetStopBits(uint s);


        static void _Dummy(USBH_SerialUSB sender, USBH_SerialUSBEventArgs args) { }

        /// <summary>Hook the event when the device is disconnected from the USB Host.</summary>
        USBH_SerialUSBEventHandler disconnectEvent = new USBH_SerialUSBEventHandler(_Dummy);

        /// <summary>
        /// Event to raise when the Serial Port Device is disconnected from the USB Host.
        /// </summary>
        public event USBH_SerialUSBEventHandler Disconnected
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

        int writeTimeout = 500; //Default is 500ms.
        int readTimeout = 500;

        /// <summary>Constructs a new instance of the USBH_SerialUSB class.</summary>
        /// <param name="device">The device instance of the device to connect to.</param>
        /// <param name="baudrate">The value of the baud rate.</param>
        /// <param name="parity">The parity value, defined by the SerialPort.Parity values.</param>
        /// <param name="dataBits">Number of data bits.</param>
        /// <param name="stopBits">The value of the stop bit.</param>
        public USBH_SerialUSB(USBH_Device device, int baudrate, Parity parity, int dataBits, StopBits stopBits)
            : base(device)
        {
            Init(this.ID, this.INTERFACE_INDEX, (byte)this.TYPE, baudrate, (uint)parity, dataBits, (uint)stopBits);
            

            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);

        }

        private void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            if (device.ID == this.ID)
            {
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                disconnectEvent(this, null);
                disconnectEvent = null;
            }


        }

        /// <summary>Timeout to be used, in milliseconds, used to control how long to wait to write to the device.</summary>
        /// <value>-1 is also valid to indicate no timeout.</value>
        public int WriteTimeout
        {
            get
            {
                return writeTimeout;
            }
            set
            {
                writeTimeout = value;

            }
        }

        /// <summary>Timeout to be used, in milliseconds, used to control how long to wait to read from the device.</summary>
        /// <value>-1 is also valid to indicate no timeout.</value>
        public int ReadTimeout
        {
            get
            {
                return readTimeout;
            }
            set
            {
                readTimeout = value;

            }
        }

        /// <summary>Writes the Serial Port device.</summary>
        /// <param name="buffer">An array of bytes to write to data to.</param>
        /// <param name="offset">The byte offset in buffer at which to begin writing</param>
        /// <param name="count">The maximum number of bytes to write.</param>
        /// <returns>The total amount of bytes written.</returns>
        public int Write(byte[] buffer, int offset, int count)
        {
            int totalCount = 0;
            int execTime;
            long start;

            start = DateTime.Now.Ticks;

            do
            {
                totalCount += Write_Helper(buffer, offset + totalCount, count - totalCount);

                if (writeTimeout != -1)
                {
                    execTime = (int)((DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond);

                    if (execTime >= writeTimeout)
                        break;
                }

                if (totalCount < count)
                    global::System.Threading.Thread.Sleep(0);

            } while (totalCount < count);

            return totalCount;
        }

        /// <summary>
        /// Reads from the Serial Port Device.
        /// </summary>
        /// <param name="buffer">The array of bytes to read to.</param>
        /// <param name="offset">The byte offset in buffer at which to begin reading</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        /// <returns>The total amount of bytes read.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            int totalCount = 0;
            int execTime;
            long start;

            start = DateTime.Now.Ticks;

            while (totalCount != count)
            {
                totalCount += Read_Helper(buffer, offset + totalCount, count - totalCount);

                if (readTimeout != -1)
                {
                    execTime = (int)((DateTime.Now.Ticks - start) / TimeSpan.TicksPerMillisecond);

                    if (execTime >= readTimeout)
                        break;
                }

                if (totalCount < count)
                    global::System.Threading.Thread.Sleep(0);

            }

            return totalCount;
        }

        /// <summary>Gets or sets the type of flow control handshaking.</summary>
        public Handshake Handshake
        {
            get { return (Handshake)GetHandshake(); }
            set { SetHandshake((uint)value); }
        }

        /// <summary>Gets or sets the parity-checking protocol.</summary>
        public Parity Parity
        {
            get { return (Parity)GetPaity(); }
            set { SetPaity((uint)value); }
        }

        /// <summary>Does nothing; the connection is set up by the constructor.</summary>
        public void Open()
        {
        }

        /// <summary>Gets or sets the stop bit.</summary>
        public StopBits StopBits
        {
            get { return (StopBits)GetStopBits(); }
            set { SetStopBits((uint)value); }
        }
    }
}
