using System;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Networking {
    /// <summary>
    /// A class for controlling the RENVABEX WiFi RS9110 N-11 module.
    /// </summary>
    /// <remarks>
    /// <para>The WiFiRS9110 class is not intended to exceed 80% usage of the CPU at 72MHz or 55% usage of the CPU at 48MHz. Exceeding these maximums may result in instability with the driver as it uses high performance timers.</para>
    /// </remarks>
    public class WiFiRS9110 : BaseInterface {
        /// <summary>
        /// The exception that is thrown when the IP driver cannot complete an operation in time.
        /// </summary>
        [Serializable]
        public class HardwareTimeoutException : Exception {
            internal HardwareTimeoutException() { }
            internal HardwareTimeoutException(string message) : base(message) { }
            internal HardwareTimeoutException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// The exception that is thrown when the IP driver cannot complete an operation because of an internal hardware failure.
        /// </summary>
        [Serializable]
        public class HardwareFailureException : Exception {
            internal HardwareFailureException() { }
            internal HardwareFailureException(string message) : base(message) { }
            internal HardwareFailureException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// The exception that is thrown when the IP driver's Join operation fails.
        /// </summary>
        [Serializable]
        public class JoinException : Exception {
            internal JoinException() { }
            internal JoinException(string message) : base(message) { }
            internal JoinException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// The exception that is thrown when an old firmware is installed a RENVABEX WiFi RS9110 N-11 module and .NET MF does not support it.
        /// </summary>
        [Serializable]
        public class OldFirmwareException : Exception {
            internal OldFirmwareException() { }
            internal OldFirmwareException(string message) : base(message) { }
            internal OldFirmwareException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// The values must match the event codes that NativeGetEvent returns. CheckEvents handles
        /// only some of them, and any other code is read and dropped.
        /// </summary>
        private enum EventType {
            CardReady = 0x01,               // No information is received from native code.
            InitializationComplete = 0x02,  // No information is received from native code.
            ScanComplete = 0x03,            // No information is received from native code.
            JoinComplete = 0x04,            // No information is received from native code.
            PowerSaveComplete = 0x05,       // No information is received from native code.
            UnknownEvent = 0x06,            // No information is received from native code.
            ImageUpgrade = 0x07,            // No information is received from native code.
            DisconnectComplete = 0x08,      // Integer  

            // NOTE: Event 0x09 was not documented.

            BandComplete = 0x0A,            // No information is received from native code.
            BssidScanComplete = 0x0B,       // Integer
            ConnectionStatusComplete = 0x0F // Integer
        }

        /// <summary>
        /// RunFirmware compares the version string reported by the module against this value with
        /// exact string equality. Any other string, older or newer, makes opening fail with
        /// OldFirmwareException.
        /// </summary>
        private static String FIRMWARE_VERSION = "4.4.5";

        /// <summary>
        /// Each wait handle is signalled by CheckEvents on the timer thread and consumed by WaitOn
        /// on the caller's thread. Each one belongs to exactly one kind of module event, except
        /// waitOnJoin, which DisconnectComplete also signals.
        /// </summary>
        private AutoResetEvent waitOnScan;
        private AutoResetEvent waitOnSendBssidRequest;
        private AutoResetEvent waitOnJoin;
        private AutoResetEvent waitOnDisconnect;
        private AutoResetEvent waitOnConnectionStatusResponse;
        private AutoResetEvent waitOnCardReady;
        private AutoResetEvent waitOnImageUpgrade;

        /// <summary>
        /// This is set only after a join or ad-hoc start has fully succeeded, and cleared before a
        /// new attempt and after a disconnect. Disconnect and OnClosing use it to decide whether a
        /// network is joined, and they do not query the link.
        /// </summary>
        private NetworkParameters activeNetwork;
        
        private OutputPort resetPin;
        private Timer eventWorker;
        private Timer completionWorker;

        private int spi;
        private int chipSelect;
        private int externalInterrupt;
        private int clockRate;
        /// <summary>
        /// This value is passed straight to WaitOne, so Timeout.Infinite makes every WaitOn block
        /// until the module answers.
        /// </summary>
        private int timeout;

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeExecuteCompletion();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern UInt16 NativeGetLastJoinError();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeGetScanResponseSize();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeGetBssidReponseSize();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeSetHalConfig();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeTriggerContinuation();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeInitializeContinuations();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeUninitializeContinuations();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeInitializeSpiInterfaceRequest();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeGetEvent();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeSetBootloaderOption(int choice);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeQueryMacAddress();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeGetInternalMacAddress(byte[] address);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeSendBandRequest(int band);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern void NativeInitializeRequest();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeScan(UInt32 channel, String ssid);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeSendBssidRequest();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeGetBssidResponse(byte[] response);
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeDisconnect();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeQueryConnectionStatus();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern int NativeGetConnectionStatus();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeQueryFirmwareVersion();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern String NativeGetFirmwareVersion();
        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern bool NativeJoin(int networkType, int securityMode, byte[] key, byte[] ssid, int dataRate, int powerValue, int ibssMode, int channel, int action);

        /// <summary>
        /// The active network settings that are used to connect to the network.
        /// </summary>
        public NetworkParameters ActiveNetwork {
            get { return activeNetwork; }
        }

        /// <summary>
        /// The duration in milliseconds some operations may take. The default value is 15000.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">The value is not positive and not Timeout.Infinite.</exception>
        public int OperationTimeout {
            get { return timeout; }
            set {
                if (value <= 0 && value != Timeout.Infinite) {
                    throw new ArgumentOutOfRangeException("value", "value must be positive or Timeout.Infinite.");
                }
                timeout = value;
            }
        }

        /// <summary>
        /// When true, the network link is connected and joined.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        public bool LinkConnected {
            // Reading this property is not free. Whenever the interface is open it sends a status
            // query to the module and blocks for up to OperationTimeout. A timeout or failure here
            // throws instead of returning false.
            get {
                if (this.disposed) throw new ObjectDisposedException();

                // A closed interface reports false without touching the module.
                if (!Opened) return false;

                if (!NativeQueryConnectionStatus()) ThrowFailure();
                WaitOn(waitOnConnectionStatusResponse);

                // Any positive status counts as connected. Zero and negative values both count as
                // not connected.
                return NativeGetConnectionStatus() > 0;
            }
        }

        /// <summary>
        /// Gets the factory-set MAC address associated with this network interface.
        /// </summary>
        public override byte[] PhysicalAddress {
            get { return NetworkInterface.PhysicalAddress; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A network parameter class that is used to Join (Wi-Fi connect) to a network AP.
        /// </summary>
        public class NetworkParameters {
            private int channel;
            private int rssi;
            private String ssid;
            private String key;
            private byte[] physicalAddress;

            private SecurityMode securityMode;
            private NetworkType networkType;

            /// <summary>
            /// Gets or sets the channel of the network.
            /// </summary>
            public int Channel { get { return channel; } set { channel = value; } }

            /// <summary>
            /// Gets or sets the signal strength (RSSI) of the network.
            /// </summary>
            public int Rssi { get { return rssi; } set { rssi = value; } }

            /// <summary>
            /// Gets or sets the SSID of the network.
            /// </summary>
            public String Ssid { get { return ssid; } set { ssid = value; } }

            /// <summary>
            /// Gets or sets the key used for the security.
            /// </summary>
            public String Key { get { return key; } set { key = value; } }

            /// <summary>
            /// Gets or sets the physical address of the network AP.
            /// </summary>
            public byte[] PhysicalAddress { get { return physicalAddress; } set { physicalAddress = value; } }

            /// <summary>
            /// Gets or sets the security mode of the network.
            /// </summary>
            public SecurityMode SecurityMode { get { return securityMode; } set { securityMode = value; } }

            /// <summary>
            /// Gets or sets the network type of the network.
            /// </summary>
            public NetworkType NetworkType { get { return networkType; } set { networkType = value; } }

            /// <summary>
            /// Represents a network that can be used to join or host.
            /// </summary>
            public NetworkParameters() {
                this.channel = 0;
                this.rssi = 0;
                this.ssid = String.Empty;
                // A new instance always has a 6-byte address buffer, so Scan can copy the AP
                // address into it without allocating.
                this.physicalAddress = new byte[6];

                this.securityMode = WiFiRS9110.SecurityMode.Open;
                // By default the security mode is Open and the type is AdHoc. This is the one
                // combination that both Join and StartAdHocNetwork accept without a key check,
                // although Key is still null here and both methods reject a null key.
                this.networkType = WiFiRS9110.NetworkType.AdHoc;
            }
        }

        /// <summary>
        /// Specifies what security mode a network uses.
        /// </summary>
        public enum SecurityMode {
            /// <summary>
            /// Represents a network that does not require further information to join.
            /// </summary>
            Open = 0,
            /// <summary>
            /// Represents a network that uses WPA security.
            /// </summary>
            Wpa = 1,
            /// <summary>
            /// Represents a network that uses WPA2 security.
            /// </summary>
            Wpa2 = 2,
            /// <summary>
            /// Represents a network that uses WEP security.
            /// </summary>
            Wep = 3,
        }

        /// <summary>
        /// Specifies how a network can connect.
        /// </summary>
        public enum NetworkType {
            /// <summary>
            /// Represents a network that requires its own ProbeResponse frames in the beacon, per request.
            /// </summary>
            AdHoc = 0,
            /// <summary>
            /// Represents a network that joins the network as an AP.
            /// </summary>
            AccessPoint = 1,
        }

        /// <param name="spi">The SPI Port that will be used to connect to the WiFi RS9110 N-11 networking module.</param>
        /// <param name="chipSelect">The chip select pin.</param>
        /// <param name="externalInterrupt">The external interrupt pin.</param>
        /// <exception cref="System.ArgumentException">Thrown when the <paramref name="chipSelect"/> or <paramref name="externalInterrupt"/> is <see cref="Microsoft.SPOT.Hardware.Cpu.Pin.GPIO_NONE"/>.</exception>
        public WiFiRS9110(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin externalInterrupt)
            : this(spi, chipSelect, externalInterrupt, Cpu.Pin.GPIO_NONE, 4000) { }

        /// <param name="spi">The SPI Port that will be used to connect to the WiFi RS9110 N-11 networking module.</param>
        /// <param name="chipSelect">The chip select pin.</param>
        /// <param name="externalInterrupt">The external interrupt pin.</param>
        /// <param name="reset">The reset pin. Specifying <see cref="Microsoft.SPOT.Hardware.Cpu.Pin.GPIO_NONE"/> disables the use of the reset pin..</param>
        /// <exception cref="System.ArgumentException">Thrown when the <paramref name="chipSelect"/> or <paramref name="externalInterrupt"/> is <see cref="Microsoft.SPOT.Hardware.Cpu.Pin.GPIO_NONE"/>.</exception>
        public WiFiRS9110(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin externalInterrupt, Cpu.Pin reset)
            : this(spi, chipSelect, externalInterrupt, reset, 4000) { }

        /// <param name="spi">The SPI Port that will be used to connect to the WiFi RS9110 N-11 networking module.</param>
        /// <param name="chipSelect">The chip select pin.</param>
        /// <param name="externalInterrupt">The external interrupt pin.</param>
        /// <param name="reset">The reset pin. Specifying <see cref="Microsoft.SPOT.Hardware.Cpu.Pin.GPIO_NONE"/> disables the use of the reset pin.</param>
        /// <param name="clockRate">The clock rate of the SPI port (4000 KHz is the same as 4 MHz).</param>
        /// <exception cref="System.ArgumentException">Thrown when the <paramref name="chipSelect"/> or <paramref name="externalInterrupt"/> is <see cref="Microsoft.SPOT.Hardware.Cpu.Pin.GPIO_NONE"/>.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when the <paramref name="clockRate"/> is less than 1.</exception>
        public WiFiRS9110(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin externalInterrupt, Cpu.Pin reset, int clockRate)
            : base(InterfaceType.WiFiRS9110) {
            // The pins and the clock rate are validated before any handle, timer or port is
            // created, so a bad argument leaves nothing to dispose.
            if(chipSelect == Cpu.Pin.GPIO_NONE) {
                throw new ArgumentException("chipSelect cannot be Cpu.Pin.GPIO_NONE.", "chipSelect");
            }
            if(externalInterrupt == Cpu.Pin.GPIO_NONE) {
                throw new ArgumentException("externalInterrupt cannot be Cpu.Pin.GPIO_NONE.", "externalInterrupt");
            }
            if(clockRate <= 0) {
                throw new ArgumentOutOfRangeException("clockRate", "clockRate must be positive.");
            }

            this.waitOnScan = new AutoResetEvent(false);
            this.waitOnSendBssidRequest = new AutoResetEvent(false);
            this.waitOnJoin = new AutoResetEvent(false);
            this.waitOnDisconnect = new AutoResetEvent(false);
            this.waitOnConnectionStatusResponse = new AutoResetEvent(false);
            this.waitOnCardReady = new AutoResetEvent(false);
            this.waitOnImageUpgrade = new AutoResetEvent(false);

            this.spi = (int)spi;
            this.chipSelect = (int)chipSelect;
            this.externalInterrupt = (int)externalInterrupt;
            this.clockRate = clockRate;

            this.activeNetwork = null;
            this.timeout = 15000;

            // Module events are polled every 100 ms from the moment of construction, because the
            // boot sequence below already waits on CardReady.
            this.eventWorker = new Timer(this.CheckEvents, null, 100, 100);
            // The completion worker stays idle until OnOpened starts it.
            this.completionWorker = new Timer(this.ExecuteCompletion, null, Timeout.Infinite, Timeout.Infinite);

            if(reset != Cpu.Pin.GPIO_NONE) {
                this.resetPin = new OutputPort(reset, true);
            }

            // The HAL configuration must be sent before the first reset and boot, which
            // UpdateInternalMacAddress performs.
            NativeSetHalConfig();

            // If the MAC address cannot be read, the module is assumed to need new firmware. It is
            // flashed and the read is retried once. A second failure, or a failure in
            // UpdateFirmware itself, releases the timers and the reset pin and escapes the constructor.
            try {
                this.UpdateInternalMacAddress();
            }
            catch {
                try {
                    this.UpdateFirmware();
                    this.UpdateInternalMacAddress();
                }
                catch {
                    this.eventWorker.Dispose();
                    this.completionWorker.Dispose();
                    if(this.resetPin != null) this.resetPin.Dispose();
                    throw;
                }
            }

            OnConstructed();
        }

        /// <summary>
        /// Scans all supported channels for hidden and visible networks that use Wi-Fi.
        /// </summary>
        /// <returns>An array of <see cref="NetworkParameters"/> that describes the networks that were found.</returns>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        public NetworkParameters[] Scan() {
            return Scan(0, String.Empty);
        }

        /// <summary>
        /// Scans a channel for hidden and visible networks that use Wi-Fi.
        /// </summary>
        /// <param name="channel">The channel to scan. Specifying 0 will scan all channels.</param>
        /// <returns>An array of <see cref="NetworkParameters"/> that describes the networks that were found.</returns>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="channel"/> is less than 0.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        public NetworkParameters[] Scan(int channel) {
            return Scan(channel, String.Empty);
        }

        /// <summary>
        /// Scans all supported channels for a hidden or visible network that use Wi-Fi.
        /// </summary>
        /// <param name="ssid">The SSID of the network to be scanned.</param>
        /// <returns>An array of <see cref="NetworkParameters"/> that describes the networks that were found.</returns>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        public NetworkParameters[] Scan(string ssid) {
            return Scan(0, ssid);
        }

        /// <summary>
        /// Scans a channel for a hidden or visible network that use Wi-Fi.
        /// </summary>
        /// <param name="channel">The channel to scan. Specifying 0 will scan all channels.</param>
        /// <param name="ssid">The SSID of the network to be scanned. Specifying "" will scan all SSIDs.</param>
        /// <returns>An array of <see cref="NetworkParameters"/> that describes the networks that were found.</returns>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="channel"/> is less than 0.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        public NetworkParameters[] Scan(int channel, string ssid) {
            if(this.disposed) throw new ObjectDisposedException();
            if(channel < 0) {
                throw new ArgumentOutOfRangeException("channel", "channel must be non-negative.");
            }
            
            if(!Opened) {
                throw new InvalidOperationException("The interface is not open.");
            }
            if(LinkConnected) {
                throw new InvalidOperationException("The interface is already conencted and joined.");
            }

            // These stay null and 0 when the scan reports no data, so the method then returns an
            // empty array rather than null.
            byte[] beaconResponse = null;
            int beaconCount = 0;
            
            // The scan runs in two phases: first the scan itself, then a separate BSSID request
            // that fetches the result records. Each phase waits for its own completion event.
            if(!NativeScan((uint)channel, ssid)) {
                this.ThrowFailure();
            }
            this.WaitOn(waitOnScan);
            
            if(NativeGetScanResponseSize() > 0) {
                if(!NativeSendBssidRequest()) {
                    this.ThrowFailure();
                }

                this.WaitOn(waitOnSendBssidRequest);

                // The buffer is sized from the reported response length. The record count returned
                // by NativeGetBssidResponse is what drives the loop below.
                beaconResponse = new byte[NativeGetBssidReponseSize()];
                beaconCount = NativeGetBssidResponse(beaconResponse);
            }

            // Each record is 42 bytes. Byte 0 is the channel, 1 the security mode, 2 the RSSI, 3
            // to 34 the SSID, 35 the network type and 36 to 41 the AP address. For example, record
            // 2 starts at byte 84, and its address occupies bytes 120 to 125.
            NetworkParameters[] response = new NetworkParameters[beaconCount];
            for(int i = 0; i < beaconCount; ++i) {
                response[i] = new NetworkParameters();
                response[i].Channel = beaconResponse[42 * i];
                // The raw bytes are cast to the enums without checking. A value outside the
                // defined members passes through here, and Join later rejects it.
                response[i].SecurityMode = (SecurityMode)beaconResponse[42 * i + 1];
                response[i].NetworkType = (NetworkType)beaconResponse[42 * i + 35];

                // The byte is read as unsigned, so the RSSI is always between 0 and 255.
                response[i].Rssi = beaconResponse[42 * i + 2];
                // The SSID is decoded up to its first NUL, or over the whole 32-byte field.
                int ssidLength = Array.IndexOf(beaconResponse, (byte)0, 42 * i + 3, 32) - (42 * i + 3);
                response[i].Ssid = new string(Encoding.UTF8.GetChars(beaconResponse, 42 * i + 3, ssidLength < 0 ? 32 : ssidLength));
                Array.Copy(beaconResponse, 42 * i + 36, response[i].PhysicalAddress, 0, 6);
            }

            return response;
        }

        /// <summary>
        /// Joins a network.
        /// </summary>
        /// <param name="ssid">The SSID of the network that the module should join. The module scans for the SSID before joining.</param>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="ssid"/> is null or empty.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network OR there were no networks found with <paramref name="ssid"/> or there were more than one network with <paramref name="ssid"/> found.</exception>
        public void Join(string ssid) {
            Join(ssid, String.Empty);
        }

        /// <summary>
        /// Joins a network.
        /// </summary>
        /// <param name="ssid">The SSID of the network that the module should join. The module scans for the SSID before joining.</param>
        /// <param name="key">The key used for security. Specify "" if the network does not use security.</param>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="ssid"/> is null or empty OR <paramref name="key"/> is null.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network OR there were no networks found with <paramref name="ssid"/> or there were more than one network with <paramref name="ssid"/> found.</exception>
        public void Join(string ssid, string key) {
            if(this.disposed) throw new ObjectDisposedException();
            if(!Opened) {
                throw new InvalidOperationException("The interface is not open.");
            }
            if(LinkConnected) {
                throw new InvalidOperationException("The interface is already conencted and joined.");
            }

            if(ssid == null || ssid.Length == 0) {
                throw new ArgumentNullException("ssid", "ssid must not be null or empty.");
            }
            if(key == null) {
                throw new ArgumentNullException("key");
            }

            // The SSID must be unique among the scan results. With duplicates, the caller must
            // choose one from Scan and use the NetworkParameters overload.
            NetworkParameters[] networks = this.Scan(ssid);
            if (networks.Length == 0) {
                throw new InvalidOperationException("No networks with this SSID were found.");
            }
            if (networks.Length > 1) {
                throw new InvalidOperationException("More than one network with this SSID was found. Use the NetworkParameters overload and Scan instead.");
            }

            // The scanned record supplies the channel, security mode and type. Only the key comes
            // from the caller, and this record becomes ActiveNetwork on success.
            networks[0].Key = key;
            this.Join(networks[0]);
        }

        /// <summary>
        /// Joins a network using all the known network settings.
        /// </summary>
        /// <param name="network">The network to join.</param>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        public void Join(NetworkParameters network) {
            if(this.disposed) throw new ObjectDisposedException();
            if(!Opened) {
                throw new InvalidOperationException("The interface is not open.");
            }
            if (LinkConnected) {
                throw new InvalidOperationException("The interface is already conencted and joined.");
            }

            if (network == null) {
                throw new ArgumentNullException("network");
            }
            // WPA and WPA2 are rejected for ad-hoc networks before the key is checked. An ad-hoc
            // WPA request therefore fails with NotSupportedException, not ArgumentException.
            if (network.SecurityMode != SecurityMode.Open && network.SecurityMode != SecurityMode.Wep && network.NetworkType == NetworkType.AdHoc) {
                throw new NotSupportedException("Ad-hoc networks only support WEP or Open security.");
            }

            // For any secured mode the key must be 1 to 32 characters long. An open network may
            // carry any non-null key, which is still sent to the module.
            if(network.SecurityMode != SecurityMode.Open) {
                if (
                    network.Key == null ||
                    network.Key == String.Empty ||
                    network.Key.Length == 0 ||
                    network.Key.Length > 32
                ) {
                    throw new ArgumentException("network.Key must not be null, empty, or more than 32 characters in length when network.SecurityMode != SecurityMode.Open.", "network");
                }
            }
            // The 32-character limit matches the 32-byte SSID field. It counts characters, so a
            // multi-byte UTF-8 SSID can encode to more than 32 bytes.
            if (
                network.Ssid == null ||
                network.Ssid.Length == 0 ||
                network.Ssid.Length > 32
            ) {
                throw new ArgumentException("network.Ssid must not be null, empty, or more than 32 characters in length.", "network");
            }

            // Channel 0 is allowed here, as it is in Scan, where 0 means all channels.
            if (
                network.Channel < 0 ||
                network.Channel > 14
            ) {
                throw new ArgumentOutOfRangeException("network", "network.Channel must be between 0 and 14.");
            }

            if (
                network.NetworkType != NetworkType.AdHoc &&
                network.NetworkType != NetworkType.AccessPoint
            ) {
                throw new ArgumentException("You must specify a proper network.NetworkType.", "network");
            }

            if (
                network.SecurityMode != SecurityMode.Open &&
                network.SecurityMode != SecurityMode.Wep &&
                network.SecurityMode != SecurityMode.Wpa &&
                network.SecurityMode != SecurityMode.Wpa2
            ) {
                throw new ArgumentException("You must specify a proper network.SecurityMode.", "network");
            }

            if (network.Key == null) {
                throw new ArgumentException("network.Key must not be null.");
            }

            // ActiveNetwork is cleared first, so any throw below (failure, timeout or join error)
            // leaves it null. A DisconnectComplete from before this request no longer counts.
            this.activeNetwork = null;
            this.waitOnJoin.Reset();
            // The network type and security mode are passed as their enum values. The remaining
            // literal arguments are fixed for every station join, and the ibssMode argument of 0
            // is what distinguishes this call from StartAdHocNetwork.
            if(!NativeJoin(
                (int)network.NetworkType, 
                (int)network.SecurityMode, 
                Encoding.UTF8.GetBytes(network.Key), 
                Encoding.UTF8.GetBytes(network.Ssid), 
                0,
                2,
                0,
                network.Channel,
                1
            )) {
                this.ThrowFailure();
            }
            // The completion event alone does not mean success. CheckLastError must run before the
            // network is recorded, because a DisconnectComplete event also releases this wait.
            this.WaitOn(waitOnJoin);
            this.CheckLastError();

            this.activeNetwork = network;
        }
        
        /// <summary>
        /// Starts a new Ad-hoc network with the specified network profile.
        /// </summary>
        /// <param name="network">The settings to create the Ad-hoc network with.</param>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is already connected and joined to a network.</exception>
        /// <exception cref="System.NotSupportedException">Thrown when the <see cref="NetworkParameters.SecurityMode"/> is not Open or Wep.</exception>
        public void StartAdHocNetwork(NetworkParameters network) {
            if(this.disposed) throw new ObjectDisposedException();
            if(!Opened) {
                throw new InvalidOperationException("The interface is not open.");
            }
            if(LinkConnected) {
                throw new InvalidOperationException("The interface is already conencted and joined.");
            }

            if(network == null) {
                throw new ArgumentNullException("network");
            }
            if(network.NetworkType != NetworkType.AdHoc) {
                throw new InvalidOperationException("You must specify an Ad-hoc network type to create an Ad-hoc host.");
            }
            if(network.SecurityMode != SecurityMode.Open && network.SecurityMode != SecurityMode.Wep) {
                throw new NotSupportedException("Ad-hoc networks only support WEP or Open security.");
            }
            // Unlike Join, this method places no length limit on the SSID and no key requirement
            // on WEP.
            if(network.Ssid == null || network.Ssid == String.Empty) {
                throw new ArgumentNullException("network", "network.Ssid must not be null or empty.");
            }
            if(network.Channel < 0 || network.Channel > 14) {
                throw new ArgumentOutOfRangeException("network", "network.Channel must be between 0 and 14.");
            }
            if(network.Key == null) {
                throw new ArgumentException("network.Key must not be null.");
            }

            // The seventh parameter, IBSS Mode, is set to 1.
            this.activeNetwork = null;
            this.waitOnJoin.Reset();
            // The first argument is 2 for WEP and 0 for open, not the NetworkType value. The
            // ibssMode argument is 1 and the action argument is 0, unlike Join.
            if(!NativeJoin(
                network.SecurityMode == SecurityMode.Wep ? 2 : 0,
                (int) network.SecurityMode, 
                Encoding.UTF8.GetBytes(network.Key),
                Encoding.UTF8.GetBytes(network.Ssid),
                0,
                2,
                1,
                network.Channel,
                0
            )) {
                this.ThrowFailure();
            }
            this.WaitOn(waitOnJoin);
            this.CheckLastError();

            this.activeNetwork = network;
        }

        /// <summary>
        /// Disconnects from the network.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when the interface is not open or the interface is not connected to a network.</exception>
        public void Disconnect() {
            if(this.disposed) throw new ObjectDisposedException();
            if(!Opened) {
                throw new InvalidOperationException("The interface is not open.");
            }
            // The stored network decides this, not LinkConnected. A link dropped by the AP still
            // needs Disconnect to clear ActiveNetwork, and a never-joined interface throws even if
            // the module reports a link.
            if(activeNetwork == null) {
                throw new InvalidOperationException("There is no connected network from which to disconnect.");
            }

            waitOnDisconnect.Reset();
            if(!NativeDisconnect()) ThrowFailure();
            WaitOn(waitOnDisconnect);

            // This is cleared only after the module confirms. A timeout leaves the old network
            // recorded.
            activeNetwork = null;
        }

        /// <summary>
        /// Updates the firmware running on the WiFi RS9110 N-11 networking module.
        /// </summary>
        /// <remarks>
        /// <para>This operation usually takes between 1 and 2 minutes.</para>
        /// <para>The operation will automatically time out about two and a half minutes after it has started.</para>
        /// </remarks>
        /// <exception cref="System.ObjectDisposedException">The interface has been disposed.</exception>
        /// <exception cref="RENVABEX.Networking.WiFiRS9110.HardwareTimeoutException">Thrown when the operation times out.</exception>
        /// <exception cref="RENVABEX.Networking.WiFiRS9110.HardwareFailureException">Thrown when the operation fails due to a hardware failure.</exception>
        public void UpdateFirmware() {
            if(this.disposed) throw new ObjectDisposedException();

            // Flashing requires the module to be out of normal operation, so an open interface is
            // closed first. Closing disconnects any active network and stops the completion
            // worker. The interface is not reopened afterwards.
            if(this.Opened) this.Close();

            NativeInitializeContinuations();
            this.Reset();

            try {
                if(!NativeInitializeSpiInterfaceRequest()) {
                    this.ThrowFailure();
                }
                // Bootloader option 1 starts the image upgrade, while option 0, used elsewhere,
                // boots the installed firmware.
                if(!NativeSetBootloaderOption(1)) {
                    this.ThrowFailure();
                }
                int count = 0;
                // Each wait lasts 5 s, and the loop throws on the 31st consecutive expiry. That
                // gives about 31 × 5 s = 155 s, which is the two-and-a-half-minute limit in the
                // remarks. A single ImageUpgrade event ends the wait.
                while (!waitOnImageUpgrade.WaitOne(5000, true)) {
                    if (count++ >= 30) throw new HardwareTimeoutException();
                    Debug.Print("Upgrading...");
                }
            }
            finally {
                // Continuations are torn down on success and on every exception, matching the
                // initialisation above.
                NativeUninitializeContinuations();
            }
        }

        /// <param name="disposing">A value indicating whether the interface should be explicitly disposed.</param>
        protected override void Dispose(bool disposing) {
            if(this.disposed) return;
            base.Dispose(disposing);

            if(disposing) {
                if(this.resetPin != null) {
                    this.resetPin.Dispose();
                    this.resetPin = null;
                }
                if (this.eventWorker != null) {
                    // The timer is stopped before it is disposed so that no further CheckEvents
                    // call races with disposal.
                    this.eventWorker.Change(Timeout.Infinite, Timeout.Infinite);
                    this.eventWorker.Dispose();
                    this.eventWorker = null;
                }
                if (this.completionWorker != null) {
                    this.completionWorker.Change(Timeout.Infinite, Timeout.Infinite);
                    this.completionWorker.Dispose();
                    this.completionWorker = null;
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Called when BaseInterface is opening the interface. This method should be overriden if additional code is needed when the interface is opening.
        /// </summary>
        protected override void OnOpening() {
            // Every open performs a full reset and boot, and it throws OldFirmwareException if the
            // version does not match.
            this.RunFirmware();
        }

        /// <summary>
        /// Called when BaseInterface has opened the interface. This method should be overriden if additional code is needed when the interface is opened.
        /// </summary>
        protected override void OnOpened() {
            // Completions are serviced every 2 s only while the interface is open.
            // ExecuteCompletion stops the timer once the native side reports it done.
            this.completionWorker.Change(2000, 2000);
        }

        /// <summary>
        /// Called when BaseInterface is closing the interface. This method should be overriden if additional code is needed when the interface is closing.
        /// </summary>
        protected override void OnClosing() {
            // The network is disconnected while the interface is still marked open, because
            // Disconnect throws once it is not.
            if(activeNetwork != null) Disconnect();
            this.completionWorker.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// This performs the same boot sequence as RunFirmware, but without the version check. It
        /// throws HardwareFailureException directly, so recovery is not attempted during
        /// construction.
        /// </summary>
        private void UpdateInternalMacAddress() {
            this.Reset();

            NativeInitializeContinuations();
            try {
                if(!NativeInitializeSpiInterfaceRequest()) {
                    throw new HardwareFailureException();
                }
                if(!NativeSetBootloaderOption(0)) {
                    throw new HardwareFailureException();
                }
                // Requests can only be sent after the module reports CardReady. The band and
                // initialise requests that follow are sent without checking their result.
                this.WaitOn(waitOnCardReady);

                NativeSendBandRequest(0);
                Thread.Sleep(1);
                NativeInitializeRequest();
                Thread.Sleep(1);

                if(!NativeQueryMacAddress()) {
                    throw new HardwareFailureException();
                }
                // The MAC query has no completion event, so the address is read after a fixed 25
                // ms delay.
                Thread.Sleep(25);

                byte[] response = new byte[6];
                NativeGetInternalMacAddress(response);
                this.UpdateMacAddress(response);
            }
            finally {
                NativeUninitializeContinuations();
            }
        }

        private void RunFirmware() {
            this.Reset();

            NativeInitializeContinuations();
            try {
                if(!NativeInitializeSpiInterfaceRequest()) {
                    this.ThrowFailure();
                }
                if(!NativeSetBootloaderOption(0)) {
                    this.ThrowFailure();
                }
                this.WaitOn(waitOnCardReady);

                if(!NativeQueryFirmwareVersion()) {
                    this.ThrowFailure();
                }
                // The version string has no completion event either, so it is read after a fixed
                // 25 ms delay.
                Thread.Sleep(25);

                if(NativeGetFirmwareVersion() != FIRMWARE_VERSION) {
                    throw new OldFirmwareException();
                }

                NativeSendBandRequest(0);
                Thread.Sleep(1);
                NativeInitializeRequest();
                Thread.Sleep(1);

                if(!NativeQueryMacAddress()) {
                    this.ThrowFailure();
                }
                Thread.Sleep(25);
            }
            finally {
                NativeUninitializeContinuations();
            }
        }

        /// <summary>
        /// This runs on the 100 ms timer and handles at most one event per tick. Unhandled codes
        /// are discarded.
        /// </summary>
        private void CheckEvents(object state) {
            switch((EventType)NativeGetEvent()) {
                case EventType.CardReady:
                    waitOnCardReady.Set();
                    break;
                case EventType.ScanComplete:
                    waitOnScan.Set();
                    break;
                case EventType.JoinComplete:
                    waitOnJoin.Set();
                    break;
                case EventType.ImageUpgrade:
                    waitOnImageUpgrade.Set();
                    break;
                case EventType.DisconnectComplete:
                    // A disconnect event also releases a pending join wait, so a join that ends in
                    // disconnection returns early to CheckLastError instead of timing out.
                    waitOnJoin.Set();
                    waitOnDisconnect.Set();
                    break;
                case EventType.BssidScanComplete:
                    waitOnSendBssidRequest.Set();
                    break;
                case EventType.ConnectionStatusComplete:
                    waitOnConnectionStatusResponse.Set();
                    break;
            }
        }

        /// <summary>
        /// Without a reset pin this does nothing, and the module is assumed to be in a state where
        /// it can boot. With a pin, the line is held low for 500 ms and then given 500 ms to
        /// settle, adding about 1 s to every boot.
        /// </summary>
        private void Reset() {
            if(this.resetPin == null) return;

            this.resetPin.Write(false);
            Thread.Sleep(500);
            this.resetPin.Write(true);
            Thread.Sleep(500);
        }

        private void CheckLastError() {
            // Both 0x0000 and 0xFFFF are accepted as success. Several distinct codes map to the
            // same authentication message, and unlisted codes raise a JoinException without a
            // message.
            switch(NativeGetLastJoinError()) {
                case 0x0000: break;
                case 0x0002: throw new JoinException("Already joined."); 
                case 0x0003: throw new JoinException("Wrong SSID.");
                case 0x0004: throw new JoinException("Authentication failed.");
                case 0x0008: throw new JoinException("Authentication failed.");
                case 0x000A: throw new JoinException("Invalid channel.");
                case 0x000E: throw new JoinException("Authentication failed.");
                case 0xFFFF: break;
                default:     throw new JoinException();
            }
        }

        /// <summary>
        /// Continuations are pumped on both sides of a disconnect request to push the native state
        /// machine past the stalled operation. Any exception from that is swallowed after one more
        /// trigger, so the caller's timeout or failure exception is the one that propagates.
        /// </summary>
        private void RecoverFromHardwareException() {
            try {
                for(int i = 0; i < 10; i++) NativeTriggerContinuation();
                NativeDisconnect();
                for(int i = 0; i < 10; i++) NativeTriggerContinuation();
            }
            catch {
                NativeTriggerContinuation();
            }
        }

        private void WaitOn(AutoResetEvent waiter) {
            // The second argument exits the synchronisation context before the wait, so the event
            // timer can run while this thread blocks.
            if(!waiter.WaitOne(this.timeout, true)) {
                this.RecoverFromHardwareException();
                throw new HardwareTimeoutException();
            }
        }

        private void ThrowFailure() {
            this.RecoverFromHardwareException();
            throw new HardwareFailureException();
        }

        private void ExecuteCompletion(object state) {
            if(NativeExecuteCompletion()) {
                this.completionWorker.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }
}
