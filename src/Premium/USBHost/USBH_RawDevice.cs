/*
 * Gives direct access to a USB device through setup transfers, descriptor parsing and endpoint
 * pipes. The four-argument SendSetupTransfer records a configuration index when it sees a
 * set-configuration request, and OpenPipe hands that index to each new Pipe. A configuration is
 * fetched in two requests: first its 9-byte header, then the full wTotalLength block. The block is
 * then parsed in two passes: _CountDesc builds a tree of counts that sizes the arrays, and
 * GetConfigurationDescriptors fills them in the same order. On disconnect the handler unsubscribes
 * from the controller, raises Disconnected once and then clears the handler field.
 */
using System;
using System.Collections;
using Microsoft.SPOT;
using System.Runtime.CompilerServices;
using RENVABEX.Premium.System;


namespace RENVABEX.Premium.USBHost
{
    
     
    /// <summary>
    /// 
    /// USB Raw Device allows the direct access to the device by sending setup transfer and transferring data through pipes.
    /// Construct a new raw device instance using a USB device instance of a raw device, then you can call the APIs as
    /// described in the following methods:
    /// 
    /// SendSetupTransfer, GetConfigurationDescriptors, and OpenPipe.
    /// 
    /// After transferring is completed, write application code to use the results. For a complete example, refer to the USB Mouse sample application.
    /// </summary>
    public class USBH_RawDevice : USBH_Device
    {
        /// <summary>
        /// Set only by the four-argument SendSetupTransfer; it stays 0 until then and is passed to
        /// every Pipe that OpenPipe creates.
        /// </summary>
        private byte configIndex;

        private uint rawDeviceID;

        /// <summary>
        /// Native binding for this device ID; the constructor calls it once, before subscribing to
        /// disconnect notifications.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void Init(uint id);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern ~USBH_RawDevice();
       
        /// <summary>Sends a setup transfer to the device.</summary>
        /// <param name="bmRequestType">bmRequestType, see USB definition</param>
        /// <param name="bRequest">bRequest, see USB definition</param>
        /// <param name="wValue">wValue, see USB definition</param>
        /// <param name="wIndex">wIndex, see USB definition</param>
        /// <param name="data">Byte buffer for the data to transfers</param>
        /// <param name="dataOffset">The starting point in the buffer at which to transfer data</param>
        /// <param name="dataCount">The number of data bytes to transfer</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void SendSetupTransfer(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex, byte[] data, int dataOffset, int dataCount);
        /// <summary>
        /// Native setup transfer with no data stage; the public four-argument overload calls it
        /// after updating configIndex.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void SendSetupTransfer_Helper(byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex);       

        /// <summary>Opens a pipe with the device endpoint.</summary>
        /// <param name="ep">An instance of the endpoint descriptor to connect with.</param>
        /// <returns>A new instance of the Pipe class with the device endpoint.</returns>
        public Pipe OpenPipe(USBH_Descriptors.Endpoint ep)
        {
            // The pipe gets whatever configIndex holds at this moment, so a set-configuration
            // request sent through the four-argument SendSetupTransfer has to come first if a
            // non-zero index is wanted.
            return new Pipe(configIndex, this, ep);
        }
        
        /// <summary>
        /// Starts as the no-op delegate, so the disconnect handler can invoke it without a null
        /// check even when no one has subscribed.
        /// </summary>
        USBH_RawDeviceEventHandler disconnectEvent = new USBH_RawDeviceEventHandler(_Dummy);

        /// <summary>Constructs a raw device instance.</summary>
        /// <param name="device">An instance of the USBH_Device class.</param>
        public USBH_RawDevice(USBH_Device device) : base(device)
        {
            Init(this.ID);
    
            // The controller event is raised for every device that is removed; the handler filters
            // by ID.
            USBHostController.DeviceDisconnectedEvent += new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
        }

        private void USBHostController_DeviceDisconnectedEvent(USBH_Device device)
        {
            // Only this device's removal is acted on; notifications for other devices pass through
            // with no effect.
            if (device.ID == this.ID)
            {
                // Removal with a fresh delegate works because delegate equality compares the
                // target and the method, not the instance.
                USBHostController.DeviceDisconnectedEvent -= new USBH_DeviceConnectionEventHandler(USBHostController_DeviceDisconnectedEvent);
                disconnectEvent(this, null);
                disconnectEvent = null;
            }


        }

        /// <summary>
        /// No-op target that keeps the initial handler field non-null.
        /// </summary>
        private static void _Dummy(USBH_RawDevice sender, USBH_RawDeviceEventArgs args) { }

        /// <summary>The event to register the disconnect function for the device.</summary>
        public event USBH_RawDeviceEventHandler Disconnected
        {
            // Synchronized serializes add and remove on this instance, so concurrent subscriptions
            // don't lose a combined delegate.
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

        /// <summary>Sends a setup transfer to the device.</summary>
        /// <param name="bmRequestType">bmRequestType, see USB definition</param>
        /// <param name="bRequest">bRequest, see USB definition</param>
        /// <param name="wValue">wValue, see USB definition</param>
        /// <param name="wIndex">wIndex, see USB definition</param>
        public void SendSetupTransfer( byte bmRequestType, byte bRequest, ushort wValue, ushort wIndex)
        {
            // Request type 0 with request 9 is the standard USB set-configuration request, and
            // wValue carries the configuration value. Storing wValue minus one turns value 1 into
            // index 0. Value 0 gives -1 in int arithmetic, which the byte cast wraps to 255.
            if (bmRequestType == 0x0 && bRequest == 0x9)
            {
                configIndex = (byte)(wValue - 1);
            }

            SendSetupTransfer_Helper(bmRequestType, bRequest, wValue, wIndex);
        }

        /// <summary>
        /// Node in the count tree. At the root, desc holds one node per interface and auxCount
        /// counts the descriptors that come before the first interface. An interface node holds
        /// endpoint nodes in desc, and every node counts the descriptors that follow it up to the
        /// next interface or endpoint.
        /// </summary>
        class _CountHelperDesc
        {
            public int auxCount = 0;
            public ArrayList desc = new ArrayList();

            public _CountHelperDesc() { }
        }

        /// <summary>
        /// Reads the 18-byte device descriptor. Each 16-bit field is little-endian: the low byte is
        /// ORed with the high byte shifted left 8, and the shift binds tighter than |. For example,
        /// bytes 0x00,0x02 become 0x0200.
        /// </summary>
        private USBH_Descriptors.Device PopulateDeviceDescriptor(byte[] buffer, int offset)
        {
            USBH_Descriptors.Device  deviceDescriptor = new USBH_Descriptors.Device();

            deviceDescriptor.bLength = buffer[offset + 0];
            deviceDescriptor.bDescriptorType = buffer[offset + 1];
            deviceDescriptor.bcdUSB = (ushort)(buffer[offset + 2] | buffer[offset + 3] << 8);
            deviceDescriptor.bDeviceClass = buffer[offset + 4];
            deviceDescriptor.bDeviceSubClass = buffer[offset + 5];
            deviceDescriptor.bDeviceProtocol = buffer[offset + 6];
            deviceDescriptor.bMaxPacketSize0 = buffer[offset + 7];
            deviceDescriptor.idVendor = (ushort)(buffer[offset + 8] | buffer[offset + 9] << 8);
            deviceDescriptor.idProduct = (ushort)(buffer[offset + 10] | buffer[offset + 11] << 8);
            deviceDescriptor.bcdDevice = (ushort)(buffer[offset + 12] | buffer[offset + 13] << 8);
            deviceDescriptor.iManufacturer = buffer[offset + 14];
            deviceDescriptor.iProduct = buffer[offset + 15];
            deviceDescriptor.iSerialNumber = buffer[offset + 16];
            deviceDescriptor.bNumConfigurations = buffer[offset + 17];

            return deviceDescriptor;
        }

        /// <summary>
        /// Reads only the fixed 9-byte configuration header. wTotalLength is the size of the whole
        /// block, including the interface, endpoint and other descriptors that follow it.
        /// </summary>
        private USBH_Descriptors.Configuration PopulateConfigurationDescriptor(byte[] buffer, int offset)
        {
            USBH_Descriptors.Configuration configDescriptor = new USBH_Descriptors.Configuration();

            configDescriptor.bLength = buffer[offset + 0];
            configDescriptor.bDescriptorType = buffer[offset + 1];
            configDescriptor.wTotalLength = (ushort)(buffer[offset + 2] | buffer[offset + 3] << 8);
            configDescriptor.bNumInterfaces = buffer[offset + 4];
            configDescriptor.bConfigurationValue = buffer[offset + 5];
            configDescriptor.iConfiguration = buffer[offset + 6];
            configDescriptor.bmAttributes = buffer[offset + 7];
            configDescriptor.bMaxPower = buffer[offset + 8];

            return configDescriptor;
        }

        /// <summary>
        /// The payload is everything after the two header bytes. With bLength 9, seven bytes are
        /// copied starting at offset+2. Callers check bLength &gt;= 2 through _IsDescriptorInBounds
        /// first, so the array length is never negative.
        /// </summary>
        private USBH_Descriptors.Auxiliary PopulateAux(byte[] buffer, int offset)
        {
            USBH_Descriptors.Auxiliary auxDescriptor = new USBH_Descriptors.Auxiliary();

            auxDescriptor.bLength = buffer[offset + 0];
            auxDescriptor.bDescriptorType = buffer[offset + 1];

            auxDescriptor.payLoad = new byte[buffer[offset + 0] - 2];

            Array.Copy(buffer, offset + 2, auxDescriptor.payLoad, 0, auxDescriptor.payLoad.Length);

            return auxDescriptor;
        }

        /// <summary>
        /// Reads the fixed 9-byte interface descriptor; its endpoints and extra descriptors are
        /// attached later by GetConfigurationDescriptors.
        /// </summary>
        private USBH_Descriptors.Interface PopulateInterface(byte[] buffer, int offset)
        {
            USBH_Descriptors.Interface intrface = new USBH_Descriptors.Interface();

  
            intrface.bLength = buffer[offset + 0];
            intrface.bDescriptorType = buffer[offset + 1];
            intrface.bInterfaceNumber = buffer[offset + 2];
            intrface.bAlternateSetting = buffer[offset + 3];
            intrface.bNumberEndpoints = buffer[offset + 4];
            intrface.bInterfaceClass = buffer[offset + 5];
            intrface.bInterfaceSubclass = buffer[offset + 6];
            intrface.bInterfaceProtocol = buffer[offset + 7];
            intrface.iInterface = buffer[offset + 8];

            return intrface;
        }

        /// <summary>
        /// Reads the 7-byte endpoint layout; wMaxPacketSize is little-endian, like the other 16-bit
        /// fields.
        /// </summary>
        private USBH_Descriptors.Endpoint PopulateEndpoint(byte[] buffer, int offset)
        {
            USBH_Descriptors.Endpoint endpoint = new USBH_Descriptors.Endpoint();

            endpoint.bLength = buffer[offset + 0];
            endpoint.bDescriptorType = buffer[offset + 1];
            endpoint.bEndpointAddress = buffer[offset + 2];
            endpoint.bmAttributes = buffer[offset + 3];
            endpoint.wMaxPacketSize = (ushort)(buffer[offset + 4] | buffer[offset + 5] << 8);
            endpoint.bInterval = buffer[offset + 6];

            return endpoint;
        }

        /// <summary>
        /// Reads the 9-byte endpoint layout, which adds bRefresh and bSynchAddress after the seven
        /// standard bytes.
        /// </summary>
        private USBH_Descriptors.ExtendedEndpoint PopulateExtendedEndpoint(byte[] buffer, int offset)
        {
            USBH_Descriptors.ExtendedEndpoint endpoint = new USBH_Descriptors.ExtendedEndpoint();

            endpoint.bLength = buffer[offset + 0];
            endpoint.bDescriptorType = buffer[offset + 1];
            endpoint.bEndpointAddress = buffer[offset + 2];
            endpoint.bmAttributes = buffer[offset + 3];
            endpoint.wMaxPacketSize = (ushort)(buffer[offset + 4] | buffer[offset + 5] << 8);
            endpoint.bInterval = buffer[offset + 6];
            endpoint.bRefresh = buffer[offset + 7];
            endpoint.bSynchAddress = buffer[offset + 8];

            return endpoint;
        }

        /// <summary>Gets the raw bytes of a configuration descriptor.</summary>
        /// <returns>bytes lists of the complete configuration descriptors</returns>
        public byte[] GetConfigurationDescriptorsBytes(byte configurationIndex)
        {
            // Request type 0x80 is a standard device-to-host request and 0x06 is GET_DESCRIPTOR.
            // The high byte of wValue is descriptor type 2 (configuration) and the low byte is the
            // index, so index 1 gives 0x0201. Only the header is read here, to learn wTotalLength.
            byte[] buffer = new byte[9];
            SendSetupTransfer(0x80, 0x06, (ushort)(0x0200 | configurationIndex), 0, buffer, 0, 9);

            USBH_Descriptors.Configuration  cfg = PopulateConfigurationDescriptor(buffer, 0);

            // The second request asks for the whole block, with the buffer sized from the header's
            // wTotalLength.
            buffer = new byte[cfg.wTotalLength];
            SendSetupTransfer(0x80, 0x06, (ushort)(0x0200 | configurationIndex), 0, buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>Gets the device descriptor.</summary>
        /// <returns>instance of device descriptor</returns>
        public USBH_Descriptors.Device GetDeviceDescriptor()
        {
            byte[] buffer = new byte[18];
            // wValue 0x0100 asks for descriptor type 1 (device) at index 0; the device descriptor
            // is 18 bytes.
            SendSetupTransfer(0x80, 0x06, 0x0100, 0, buffer, 0, buffer.Length);
            return PopulateDeviceDescriptor(buffer, 0);
        }

        /// <summary>
        /// True when both header bytes are inside the buffer, the length is at least 2 (so the walk
        /// always advances) and the whole descriptor fits. For example, with a 32-byte buffer,
        /// offset 25 and bLength 9, 34 &gt; 32 gives false and the walk stops.
        /// </summary>
        private static bool _IsDescriptorInBounds(byte[] buffer, int offset)
        {
            return offset + 1 < buffer.Length && buffer[offset] >= 2 && offset + buffer[offset] <= buffer.Length;
        }

        private _CountHelperDesc _CountDesc(byte[] bytes)
        {
            int offset;
            _CountHelperDesc ret = new _CountHelperDesc();
            _CountHelperDesc inter = null;
            _CountHelperDesc endpoint = null;

            byte type = 0;       

            // The walk starts at 9 to skip the configuration header, moves forward by each
            // descriptor's bLength, and stops at the first descriptor that doesn't fit.
            for (offset = 9; offset < bytes.Length && _IsDescriptorInBounds(bytes, offset); offset += bytes[offset])
            {
                // Type 4 with length 9 is an interface; it becomes the current owner of the
                // endpoints and other descriptors that follow.
                if (bytes[offset + 1] == 0x04 && bytes[offset] == 9)
                {
                    inter = new _CountHelperDesc();
                    ret.desc.Add(inter);
                    type = 1;
                    continue;
                }

                // Type 5 descriptors count as endpoints whether they are 7 or 9 bytes long, and
                // both belong to the most recent interface.
                if (bytes[offset + 1] == 0x05 && bytes[offset] == 7)
                {
                    endpoint = new _CountHelperDesc();
                    inter.desc.Add(endpoint);
                    type = 2;
                    continue;
                }

                if (bytes[offset + 1] == 0x05 && bytes[offset] == 9)
                {
                    endpoint = new _CountHelperDesc();
                    inter.desc.Add(endpoint);
                    type = 2;
                    continue;
                }

                // Any other descriptor is counted against its most recent owner: the configuration
                // before any interface, then the current interface, then the current endpoint.
                if (type == 0)
                    ret.auxCount++;
                else if (type == 1)
                    inter.auxCount++;
                else if (type == 2)
                    endpoint.auxCount++;
 
            }

            return ret;
        }
        
        /// <summary>Gets the configurating descriptor.</summary>
        /// <param name="configurationIndex">The index of the configuration to be fetched.</param>
        /// <returns>An instance of USB configuration descriptor.</returns>
        public USBH_Descriptors.Configuration GetConfigurationDescriptors(byte configurationIndex)
        {
            int i;
            byte[] buffer = GetConfigurationDescriptorsBytes(configurationIndex);
            
            USBH_Descriptors.Configuration ret = PopulateConfigurationDescriptor(buffer, 0);

            // The first pass only counts, so that the second pass can fill fixed-size arrays in
            // place. Both loops must classify descriptors and check bounds in exactly the same
            // way, or the indexes below will not line up with the counts.
            _CountHelperDesc counter = _CountDesc(buffer);
            _CountHelperDesc endpointCounter = null;
            _CountHelperDesc auxCounter = null;


            ret.interfaces = new USBH_Descriptors.Interface[counter.desc.Count];
            ret.auxiliaryDescriptors = new USBH_Descriptors.Auxiliary[counter.auxCount];

            byte type = 0;
            // The offsets start at -1 and are incremented before use, so the first interface,
            // endpoint or extra descriptor goes to slot 0.
            int interfaceOffset = -1;
            int enpointOffset = -1;
            int auxOffset = -1;

            for (i = 9; i < buffer.Length && _IsDescriptorInBounds(buffer, i); i += buffer[i])
            {
                if (buffer[i + 1] == 0x04 && buffer[i] == 9)
                {
                    interfaceOffset++;
                    ret.interfaces[interfaceOffset] = PopulateInterface(buffer, i);
                    type = 1;
                    // Endpoint and extra-descriptor slots restart with each interface, and
                    // endpointCounter moves to that interface's node in the count tree.
                    enpointOffset = -1;
                    auxOffset = -1;

                    endpointCounter = (_CountHelperDesc)counter.desc[interfaceOffset];
                    ret.interfaces[interfaceOffset].endpoints = new USBH_Descriptors.Endpoint[endpointCounter.desc.Count];
                    ret.interfaces[interfaceOffset].auxiliaryDescriptors = new USBH_Descriptors.Auxiliary[endpointCounter.auxCount];    
                    
                    continue;
                }

                if (buffer[i + 1] == 0x05 && buffer[i] == 7)
                {
                    enpointOffset++;
                    ret.interfaces[interfaceOffset].endpoints[enpointOffset] = PopulateEndpoint(buffer, i);
                    type = 2;
                    // Extra-descriptor slots restart with each endpoint, because each endpoint has
                    // its own array, sized from auxCounter.
                    auxOffset = -1;

                    auxCounter = (_CountHelperDesc)endpointCounter.desc[enpointOffset];
                    ret.interfaces[interfaceOffset].endpoints[enpointOffset].auxiliaryDescriptors = new USBH_Descriptors.Auxiliary[auxCounter.auxCount]; 

                    continue;
                }

                 // Nine-byte endpoints are read with the 7-byte layout, so their last two bytes
                 // are not stored in the Endpoint.
                 if (buffer[i + 1] == 0x05 && buffer[i] == 9)
                {
                    enpointOffset++;
                    ret.interfaces[interfaceOffset].endpoints[enpointOffset] = PopulateEndpoint(buffer, i);
                    type = 2;
                    auxOffset = -1;

                    auxCounter = (_CountHelperDesc)endpointCounter.desc[enpointOffset];
                    ret.interfaces[interfaceOffset].endpoints[enpointOffset].auxiliaryDescriptors = new USBH_Descriptors.Auxiliary[auxCounter.auxCount]; 

                    continue;
                }   
                
                // One running index serves whichever owner is current; it was reset to -1 when
                // that owner began.
                auxOffset++;

                // type picks the array: 0 is the configuration, 1 the current interface, 2 the
                // current endpoint.
                if (type == 0)
                    ret.auxiliaryDescriptors[auxOffset] = PopulateAux(buffer, i);
                else if (type == 1)
                    ret.interfaces[interfaceOffset].auxiliaryDescriptors[auxOffset] = PopulateAux(buffer, i);
                else if (type == 2)
                    ret.interfaces[interfaceOffset].endpoints[enpointOffset].auxiliaryDescriptors[auxOffset] = PopulateAux(buffer, i);
            }

            return ret;
        }

        /// <summary>Open a pipe to the endpoint as the physical media for data transfer.</summary>
        public class Pipe
        {
            /// <summary>end point descriptor</summary>
            public readonly USBH_Descriptors.Endpoint PipeEndpoint;

            private USBH_RawDevice rawDevice;

            private uint pipeID;

            [MethodImpl(MethodImplOptions.InternalCall)]
            extern ~Pipe();

            /// <summary>
            /// Native setup of the pipe for the given configuration index, device ID and endpoint
            /// address.
            /// </summary>
            [MethodImpl(MethodImplOptions.InternalCall)]
            extern void Pipe_Helper(byte configIndex, uint deviceID, byte ep);

            /// <summary>Transferring of a pipe.</summary>
            /// <returns>Number of transferring bytes</returns>
            [MethodImpl(MethodImplOptions.InternalCall)]
            internal extern int TransferPipe_Helper(byte[] buffer, int offset, int count, int transferTimeout);

            /// <summary>
            /// A value of -1 turns off the elapsed-time check in TransferData; every other value is
            /// also passed to each native transfer call.
            /// </summary>
            private int transferTimeout = 500; //Default is 500 milliseconds.

            internal Pipe(byte configIndex, USBH_RawDevice device, USBH_Descriptors.Endpoint ep)
            {
                PipeEndpoint = ep;

                // The native pipe is created from the endpoint address before the device reference
                // is stored.
                Pipe_Helper(configIndex, device.ID, ep.bEndpointAddress);

                rawDevice = device;
            }
            /// <summary>Gets or sets the transferring time out value, units in millisecond.</summary>
            /// <value>The time out in milliseconds.</value>
            public int TransferTimeout
            {
                get
                {
                    return transferTimeout;
                }
                set
                {
                    transferTimeout = value;
                }
            }
            
            /// <summary>Transfers data from the device to the host computer.</summary>
            /// <param name="buffer">byte buffer</param>
            /// <param name="offset">The starting point in the buffer at which to transfer data</param>
            /// <param name="count">The number of bytes to transfer</param>
            public int TransferData(byte[] buffer, int offset, int count)
            {
                // Calls the native transfer repeatedly for the bytes still missing, writing each
                // piece just after the data already received.
                int totalCount = 0;
                int executionTime;
                long start;

                start = DateTime.Now.Ticks;

                do
                {
                    totalCount += TransferPipe_Helper(buffer, offset + totalCount, count - totalCount, transferTimeout);

                    // With -1 there is no overall time limit, and only a short packet or a full
                    // count ends the loop.
                    if (transferTimeout != -1)
                    {
                        // DateTime ticks are 100 ns each, so dividing by TicksPerMillisecond
                        // (10,000) gives milliseconds. The limit applies to the whole call, not
                        // just to one native transfer.
                        executionTime = (int)(((DateTime.Now.Ticks) - start) / TimeSpan.TicksPerMillisecond);

                        if (executionTime >= transferTimeout)
                            break;
                    }

                    // A total that is not a multiple of wMaxPacketSize means a short packet
                    // arrived, so the transfer ends. For example, with a 64-byte packet size and
                    // count 256, reads of 64 and 64 continue, and a read of 30 gives 158, 158 % 64
                    // = 30, so it stops and returns 158.
                    if (totalCount % this.PipeEndpoint.wMaxPacketSize != 0 || totalCount >= count)
                        break;

                    // Yields the processor to other threads between reads.
                    global::System.Threading.Thread.Sleep(0);

                } while (totalCount < count);

                return totalCount;
            }
        }

    }
}
