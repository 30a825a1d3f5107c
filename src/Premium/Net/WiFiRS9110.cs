using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.Net;
using NI = Microsoft.SPOT.Net.NetworkInformation;


namespace RENVABEX.Premium.Net
{
    /// <summary>
    /// This class provides methods and properties for the WiFi RS9110 click board
    /// </summary>
    public sealed class WiFiRS9110 : NetworkInterfaceExtension, IDisposable
    {

        #region class_public_events
        /// <summary>
        /// Arguments of the connectivity change event
        /// </summary>
        public class WirelessConnectivityEventArgs : Microsoft.SPOT.EventArgs
        {
            private bool _isConnected;
            private WiFiNetworkInfo _networkInfo;
            internal WirelessConnectivityEventArgs(bool isConnected, WiFiNetworkInfo networkInfo)
            {
                _isConnected = isConnected;
                if (networkInfo != null)
                {
                    _networkInfo = new WiFiNetworkInfo(networkInfo);
                }
            }

            /// <summary>
            /// Gets the connection status; true if connected or false otherwise.
            /// </summary>
            public bool IsConnected
            {
                get { return _isConnected; }
            }

            /// <summary>
            /// Gets the network infromation.
            /// </summary>
            public WiFiNetworkInfo NetworkInformation
            {
                get
                {
                    return _networkInfo;
                }
            }
        }

        public delegate void WirelessConnectivityChangedEventHandler(object sender, WirelessConnectivityEventArgs e);
        #endregion

        #region members

        private static bool _reserved = false;
        private bool disposed = false;

        /// <summary>
        /// Holds the reset pin and defines its properties
        /// </summary>
        private OutputPort _reset;
        /// <summary>
        /// Holds the network status updates from LWIP
        /// </summary>
        private int rs9110_LwipNetworkStatus = 0;

        /// <summary>
        /// Holds information about the network that this interface is joined to
        /// </summary>
        private WiFiNetworkInfo _wifinetworkInfo = null;

        private static ManualResetEvent _waitOnCardReady = new ManualResetEvent(false);
        private static ManualResetEvent _waitOnImageUpgrade = new ManualResetEvent(false);

        private WirelessConnectivityChangedEventHandler _WifiConnectivityEvent;
        #endregion


        #region native_methods
        /// <summary> Helper for lwip that reports the connection status changes </summary>
        /// <param name="status">True if the card is connected to some network.</param>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        private extern static void lwip_network_uptime_completion_Helper(bool status);
        #endregion


        #region helper functions
        private void Reset()
        {
            if (_reset != null)
            {
                _reset.Write(false);
                Thread.Sleep(20);
                _reset.Write(true);
            }
        }

        private void Intialize()
        {
            RS9110Helper.Initialize();

            try
            {
                RunFirmware();
            }
            catch (NetworkInterfaceExtensionException exp)
            {
                if (exp.errorCode == NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout ||
                    exp.errorCode == NetworkInterfaceExtensionException.ErrorCode.HardwareFirmwareVersionMismatch ||
                    exp.errorCode == NetworkInterfaceExtensionException.ErrorCode.HardwareFirmwareCorrupted)
                {
                    //firmware is outdated, corrupted, or missing. Try to update and rerun again
                    //if the timeout error still persists, the firmware update might require re-initializing all
                    //communication with the RS9110 Card (ie re-defining all the SPI/GPIO ports).
                    //this is currently not handled and will eventually lead to time outs on future SPI calls.
                    
                    try
                    {
                        UpdateFirmware();
                        RunFirmware();
                    }
                    catch
                    {
                        throw;
                    }


                }
                else
                {
                    throw exp;
                }

            }

            RS9110Helper.firmwareisReady = true;
        }

        private void Uninitialize()
        {
            Reset();
            RS9110Helper.OnEvent -= new RS9110HelperEventHandler(RS9110Helper_OnEventConnectionStatusCompletion);
            RS9110Helper.Uninitialize();
        }
        #endregion

        #region NetworkInterfaceExtension_members
        /// <summary>
        /// Opens the interface for future usage.
        /// </summary>
        public override void Open()
        {

            if (!IsOpen)
            {
                
                lock (this)
                {
                    try
                    {
                        RS9110Helper.firmwareisReady = false;
                        Intialize();
                        rs9110_LwipNetworkStatus = 0;
                        RS9110Helper.OnEvent += new RS9110HelperEventHandler(RS9110Helper_OnEventConnectionStatusCompletion);
                    }
                    catch
                    {
                        Uninitialize();
                        throw;
                    }

                    //Intialize sets the NDF to the base class so a call to open to get
                    //the interface indexes for example now works
                    base.Open();
                    IsOpen = true;
                }
            }
            


        }

        void RS9110Helper_OnEventConnectionStatusCompletion(object sender, RS9110HelperEventArgs Args)
        {
            if (Args.eventType == RS9110EventType.ConnectionStatusDone)
            {
                int networkStatus = 0;
                uint dhcpremainingtime = 0;
                RS9110Helper.GetConnectionStatusResponse(ref networkStatus, ref dhcpremainingtime);
                if (networkStatus
                    != rs9110_LwipNetworkStatus)
                {
                    rs9110_LwipNetworkStatus = networkStatus;
                    lwip_network_uptime_completion_Helper(((rs9110_LwipNetworkStatus > 0) ? true : false));
                }
            }
        }

        /// <summary>
        /// Closes the interface.
        /// </summary>
        public override void Close()
        {
            lock (this)
            {

                if (IsActivated)
                {
                    //Deactivate Interface
                    Deactivate();
                }
                try
                {
                    if (IsLinkConnected)
                    {
                        Disconnect();
                    }
                }
                catch
                { }

                if (IsOpen)
                {
                    base.Close();
                }
                Uninitialize();
                IsOpen = false;
            }
        }
        #endregion

        /// <summary>
        /// Opens the interface for future usage, resets it, and gets the MAC address of the module from it
        /// </summary>
        /// <param name="spi">Which SPI (SPI1, SPI2) the RS9110 is connected to.</param>
        /// <param name="chipSelect">Which pin is used for chip select.</param> 
        /// <param name="externalInterrupt">Which Pin is used for the external interrupt.</param>
        /// <param name="reset">Which is Pin is used for reset.</param> 
        /// <param name="clockRateKhz">SPI clock rate in KHz.</param> 
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the hardware is not a compatible version, corrupt, or does not exist.</exception>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public WiFiRS9110(SPI.SPI_module spi, Cpu.Pin chipSelect, Cpu.Pin externalInterrupt, Cpu.Pin reset, uint clockRateKhz = 4000)
          : base(NetworkInterfaceExtension.InterfaceIndexReservation.RS9110_WiFi)
        {
            if (_reserved)
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.ReservedInterface,
                                                             "The Interface is assigned to another object.");
            }

            if (reset != Cpu.Pin.GPIO_NONE)
            {
                if (_reset != null)
                {
                    _reset.Dispose();
                }
                _reset = new OutputPort(reset, true);
            }

            RS9110Helper.SetHalConfig_Helper((int)spi, (int)chipSelect, (int)externalInterrupt, (int)clockRateKhz);			
            _reserved = true;
            NetworkChangeExtension.NetworkAvailabilityChanged += new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChangeExtension_NetworkAvailabilityChanged);
        }

        #region WirelessFunctions

        void NetworkChangeExtension_NetworkAvailabilityChanged(object sender, ExtendedNetworkAvailabilityEventArgs e)
        {
            if (_WifiConnectivityEvent != null && e.InterfaceIndex == (int)this.InterfaceIndex)
            {
                _WifiConnectivityEvent(null, new WirelessConnectivityEventArgs(e.IsAvailable, _wifinetworkInfo));
            }
        }


        /// <summary>
        /// Release System resources
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                NetworkChangeExtension.NetworkAvailabilityChanged -=
                    new ExtendedNetworkAvailabilityChangedEventHandler(NetworkChangeExtension_NetworkAvailabilityChanged);

                if (IsOpen)
                {
                    Close();
                }

                if (_reset != null)
                {
                    _reset.Dispose();
                    _reset = null;
                }

                _reserved = false;
                
                disposed = true;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~WiFiRS9110()
        {
            Dispose();
        }

        /// <summary>
        /// Returns the link status of the wireless interface
        /// </summary>
        /// <returns>True if connected. False if not</returns>
        public bool IsLinkConnected
        {
            get
            {
                return RS9110Helper.IsLinkConnected_Helper;
            }
        }


        /// <summary>
        /// Resets the card and retrieves the mac address from it.
        /// </summary>
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the hardware is not a compatible version, corrupt, or does not exist.</exception>
        private void RunFirmware()
        {
            //reset the card to be sure we start clean.
            Reset();

            try	
            {	 
                //Set up internal continuation vars
                RS9110Helper.RS9110_InitContinuations_helper();
                RS9110Helper.OnEvent += new RS9110HelperEventHandler(RS9110Helper_OnEventRunFirmware);
                _waitOnCardReady.Reset();

                try
                {
                    RS9110Helper.InitSPIInterfaceRequest();
                    RS9110Helper.SetBootloadOption(0);
                }
                catch
                {
                    RS9110Helper.OnEvent -= new RS9110HelperEventHandler(RS9110Helper_OnEventRunFirmware);
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationFailure);
                }

                bool eventready = _waitOnCardReady.WaitOne(5000, true);
                RS9110Helper.OnEvent -= new RS9110HelperEventHandler(RS9110Helper_OnEventRunFirmware);

                if (!eventready)
                {	// if timeout then communications aren't working
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
                }


                Debug.Print("RS9110 firmware version Number is " + RS9110Helper.FirmwareVersionNumber);
                Debug.Print("RS9110 driver version Number is " + RS9110Helper.DriverVersionNumber);
                if (RS9110Helper.FirmwareVersionNumber != RS9110Helper.DriverVersionNumber)
                {
                    Reset();// this will force a firmware update on next call
                }
                //set Band to 2.4GHz
                //The RS9110-N-11-x was manufactured as  2.4 GHz version.
                //Current demo applications does not use 5 GHz operations.
                //if W is passed in, then it requires changing switch config to alternate pinmux
                //to check the wifi card's sub version and set the jumper appropriately
                RS9110Helper.BandRequest(0);
                Thread.Sleep(1);
                RS9110Helper.InitRequest();
                Thread.Sleep(1);

                //verify firmware is loaded, runing and MAC address available
                try
                {
                    UpdateMacAddress(RS9110Helper.MacAddress);
                }
                catch	//if reaching here, it will be
                {       //because mac address is not available from hardware
                    Reset();// this will force a firmware update on next open and closed for user to manually call UpdateFirmware if force update is not wanted or to debug
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareFirmwareCorrupted, "UpdateFirmware() must be called to upload the firmware");
                }
            }
           catch
            {
                throw;
            }
           finally
           {
               RS9110Helper.RS9110_UninitContinuations_helper();
           }
        }


        void RS9110Helper_OnEventRunFirmware(object sender, RS9110HelperEventArgs Args)
        {
            if (Args.eventType == RS9110EventType.CardReady)
            {
                _waitOnCardReady.Set();
            }
        }


        /// <summary>
        /// Updates the firmware of the module (this can take up to 1 minute)
        /// </summary>
        public void UpdateFirmware()
        {
            RS9110Helper.Initialize();

            //reset the card 
            Reset();

            try
            {
                RS9110Helper.OnEvent += new RS9110HelperEventHandler(RS9110Helper_OnEventUpdateFirmware);
                _waitOnImageUpgrade.Reset();

                Debug.Print("Start Updating WiFi module firmware:");
                Debug.Print("This might take up to 1 minute");

                RS9110Helper.InitSPIInterfaceRequest();
                RS9110Helper.SetBootloadOption(1);

                bool eventready = false;

                for (int i = 0; i < 100; i++)
                {
                    Debug.Print(i + " Sec");
                    eventready = _waitOnImageUpgrade.WaitOne(1000, true);
                    if (eventready)
                    {
                        break;
                    }
                }

                if (!eventready)
                {
                    Debug.Print("RS9110 firmware update failed: Time out");
                    throw new NetworkInterfaceExtensionException(
                        NetworkInterfaceExtensionException.ErrorCode.RequestTimeout, "RS9110 firmware update failed: Time out");
                }

                Debug.Print("RS9110 firmware update completed");
            }
           catch
            {
                throw;
            }
           finally
           {
               RS9110Helper.OnEvent -= new RS9110HelperEventHandler(RS9110Helper_OnEventUpdateFirmware);
               RS9110Helper.RS9110_UninitContinuations_helper();
           }
        }


        void RS9110Helper_OnEventUpdateFirmware(object sender, RS9110HelperEventArgs Args)
        {
            if (Args.eventType == RS9110EventType.ImageUpgrade)
            {
                _waitOnImageUpgrade.Set();
            }
        }




        /// <summary>
        /// Universal event handler
        /// </summary>
        public event WirelessConnectivityChangedEventHandler WirelessConnectivityChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _WifiConnectivityEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _WifiConnectivityEvent -= value;
            }
        }


        /// <summary>
        /// Scan the area for accessable networks
        /// </summary>
        /// <returns>Returns a list of networks with the following properties:
        ///     - Channel Number 
        ///     - Security Mode
        ///     - RSSI (This value is not valid. Needs more work on the firmware code)
        ///     - SSID
        ///     - Network Type ({Infrastructure or adhoc})
        ///     - MAC address
        ///
        /// </returns>
        public WiFiNetworkInfo[] Scan()
        {
            return Scan(0, string.Empty);
        }

        /// <summary>
        /// Scan the area for accessable networks
        /// </summary>
        /// <param name="channel">Only networks on the specified channel will be scanned. 0  scans all channels</param>
        /// <returns>Returns a list of networks with the following properties:
        ///     - Channel Number 
        ///     - Security Mode
        ///     - RSSI (This value is not valid. Needs more work on the firmware code)
        ///     - SSID
        ///     - Network Type ({Infrastructure or adhoc})
        ///     - MAC address
        ///
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        /// </returns>
        public WiFiNetworkInfo[] Scan(uint channel)
        {
            return Scan(channel, string.Empty);
        }

        /// <summary>
        /// Scan the area for accessable networks
        /// </summary>
        /// <param name="SSID">Only the network with the specified SSID will be scanned</param>
        /// <returns>Returns a list of networks with the following properties:
        ///     - Channel Number 
        ///     - Security Mode
        ///     - RSSI (This value is not valid. Needs more work on the firmware code)
        ///     - SSID
        ///     - Network Type ({Infrastructure or adhoc})
        ///     - MAC address
        ///
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        /// </returns>
        public WiFiNetworkInfo[] Scan(string SSID)
        {
            return Scan(0, SSID);
        }
        /// <summary>
        /// Scan the area for accessable networks
        /// </summary>
        /// <param name="channel">Only networks on the specified channel will be scanned. 0 scans all channels</param>
        /// <param name="SSID">Only the network with the specified SSID will be scanned</param>
        /// <returns>Returns a list of networks with the following properties:
        ///     - Channel Number 
        ///     - Security Mode
        ///     - RSSI (This value is not valid. Needs more work on the firmware code)
        ///     - SSID
        ///     - Network Type ({Infrastructure or adhoc})
        ///     - MAC address
        ///
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        /// Networks returned from a single scan may have different SSIDs. This is caused by the currenty firmware not telling the difference between the following SSIDs 
        /// “XXXX”   “XXXX”    “XXXX        “XXXX\0      "XXXX\0a  
        /// </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public WiFiNetworkInfo[] Scan(uint channel, string SSID)
        {
            WiFiNetworkInfo[] NetworkInfoArr = null;

            if (!IsOpen)
            {	// some features of the driver are not accessible if the Wireless is not configured to be the default NDF
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }

            if (IsLinkConnected)
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined);
            }
            try
            {
                byte[] IncomingData;
                int numOfNetworksFound = RS9110Helper.Scan(channel, SSID, out IncomingData);
                if (numOfNetworksFound > 0)
                {
                    NetworkInfoArr = new WiFiNetworkInfo[numOfNetworksFound];
                    //parse the information passed
                    for (int networkNum = 0; networkNum < numOfNetworksFound; networkNum++)
                    {
                        NetworkInfoArr[networkNum] = new WiFiNetworkInfo();
                        NetworkInfoArr[networkNum].ChannelNumber = IncomingData[42 * networkNum];
                        NetworkInfoArr[networkNum].SecMode = (SecurityMode)IncomingData[42 * networkNum + 1];
                        NetworkInfoArr[networkNum].RSSI = IncomingData[42 * networkNum + 2];
                        byte[] ssidtemp = new byte[42];
                        Array.Copy(IncomingData, 42 * networkNum + 3, ssidtemp, 0, 32);
                        NetworkInfoArr[networkNum].SSID = new String(global::System.Text.Encoding.UTF8.GetChars(ssidtemp, 0, Array.IndexOf(ssidtemp, (byte)0)));
                        NetworkInfoArr[networkNum].networkType = (NetworkType)IncomingData[42 * networkNum + 3 + 32];
                        Array.Copy(IncomingData, 42 * networkNum + 3 + 32 + 1, NetworkInfoArr[networkNum].PhysicalAddress, 0, 6);
                    }
                }
            }
            catch (Exception e)
            {
                if (e is NetworkInterfaceExtensionException)
                {
                    if (((NetworkInterfaceExtensionException)e).errorCode ==
                        NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)
                    {
                        RecoverFromHardwareException();
                    }
                }

                throw;
            }

            return NetworkInfoArr;
        }


        /// <summary>
        /// Join a specific network
        /// </summary>
        /// <param name="hostingNetwork">Network information (You can get that by calling Scan())</param>
        /// <param name="PreSharedKey">Pass phrase for WPA,WPA2,or WEP data strings. 
        /// The specific format is within the scope of the WEP application, but a common 
        /// string might look like “5566778899aabbccddeeff0065”</param>
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the NDF Is not open</exception> 
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        public void Join(WiFiNetworkInfo hostingNetwork, string PreSharedKey)
        {
            if (IsOpen)
            {
                _wifinetworkInfo = null;
                
                if (!IsLinkConnected)
                {
                    //before join, a scan is required
                    WiFiNetworkInfo[] networks = Scan(hostingNetwork.ChannelNumber, hostingNetwork.SSID);

                    if (networks == null)
                    {
                        throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.WrongSSID);
                    }


                    if (hostingNetwork.SecMode == SecurityMode.WPA
                        || hostingNetwork.SecMode == SecurityMode.WPA2)
                    {
                        if (hostingNetwork.networkType == NetworkType.AdHoc)
                        {
                            //something wrong in the firmware causing failure when trying to join in WPA/2 mode 
                            //when connecting as an Ad-Hoc network.
                            throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotSupported, "Currently, Ad-Hoc feature supports only Open or WEP security modes.");
                        }
                    }

                    try
                    {                        
                        if (hostingNetwork.SecMode != SecurityMode.Open)
                        {
                            //If not adhoc, PresharedKey cannot be empty.
                            if (PreSharedKey == "" || PreSharedKey == null)
                            {
                                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.AuthenticationFailed, "PreSharedKey should be provided."); ;
                            }
                        }

                        _wifinetworkInfo = new WiFiNetworkInfo(hostingNetwork);

                        RS9110Helper.Join((int)hostingNetwork.networkType, (int)hostingNetwork.SecMode, global::System.Text.Encoding.UTF8.GetBytes(PreSharedKey ?? ""), global::System.Text.Encoding.UTF8.GetBytes(hostingNetwork.SSID), 0 /*RSI_LISTEN_INTERVAL*/, 2, 0, (int)hostingNetwork.ChannelNumber, 1);

                    }
                    catch (Exception e)
                    {
                        if (e is NetworkInterfaceExtensionException)
                        {
                            if (((NetworkInterfaceExtensionException)e).errorCode ==
                                NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)
                            {
                                RecoverFromHardwareException();

                                throw;
                            }
                            throw;
                        }

                        _wifinetworkInfo = null;

                        switch (RS9110Helper.JoinLastError)
                        {
                            case 2:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined);

                            case 3:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.WrongSSID);
                            
                            case 4:
                            case 8:
                            case 14:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AuthenticationFailed);

                            case 10:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.InvalidChannel);

                            default:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.UnKnownError);
                        }

                    }
                }
                else
                {
                    throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined);
                }
            }
            else
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }

        }

        /// <summary>
        /// This function is used to host an AD-HOC network. The function 
        /// sets the correct IP address, subnet and the gateway address on the 
        /// device, configures the IP address required for the peer device 
        /// and starts the DHCP server.
        /// </summary>
        /// <param name="ssid">SSID of the network to be hosted.</param>  
        /// <param name="security">Security mode in which the node should act.</param> 
        /// <param name="PreSharedKey">Security key used while joining .
        /// For example, "5566778899aabbccddeeff0065" 
        /// &nbsp;
        /// Here while joining, 5566778899 is used as a pass phrase for WEP64 
        /// and aabbccddeeff0065 as a pass phrase for WEP128 bit. The application 
        /// can pass any one passphrase at a time.
        /// &nbsp;
        /// For WPA AND WPA2, pass array of 32 bytes PMK key directly.</param>  
        /// <param name="channelno">Channel on which Ad-Hoc network needs to be hosted.</param>        
        ///<remarks>
        ///<para>Note that the module scans only the global region channels, 
        ///namely channel numbers starting from 1 through 14. 
        ///The user has to set the channel number in this function call 
        ///based on the region of operation. Please refer to the Wi-Fi spectrum
        ///and channelization document.</para> 
        ///
        /// <para>Consider a Device 1 and device 2.</para> 
        /// <para>If device 1 has sent StartAdHocHost, in device 2 use the following code to join:</para>
        /// 
        ///<para> WiFiNetworkInfo Adhocwifi = new WiFiNetworkInfo();</para> 
        /// <para>Adhocwifi.networkType = NetworkType.AdHoc;</para>
        /// <para>Adhocwifi.SSID = "MyAdHocNetwork";    // SSID of the Ad hoc network, hosted by Device 1.</para>
        /// <para>Adhocwifi.SecMode = SecurityMode.WEP;// Supports only “NO SECURITY” and “WEP” modes.</para>
        /// <para>Adhocwifi.ChannelNumber = 10;  // Channel number must be the same as the one specified in the StartAdHocHost() function as given below by device 1.</para>
        ///<para>if (wpaap.IsOpen)</para>
        /// <para>{</para>
        /// <para> wpaap.Join(Adhocwifi, "5566778899aabbccddeeff0065");</para>
        /// <para>}</para>
        ///<para> wpaap.Activate("0.0.0.0","0.0.0.0", null);</para>
        /// 
        /// <para>Once device 2 sends the Join, device 1 and device 2 will be connected in an Ad-Hoc network</para>
        /// 
        /// </remarks>
        public void StartAdHocHost(string ssid, SecurityMode security, string PreSharedKey, uint channelno)
        {
            _wifinetworkInfo = null;

            if (IsOpen)
            {

                if (!IsLinkConnected)
                {
                    int Authentication_mode;

                    if ((security == SecurityMode.WPA) || (security == SecurityMode.WPA2))
                    {
                        throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotSupported, "Currently, Ad-Hoc feature supports only Open or WEP security modes.");
                    }

                    else
                    {
                        //Open system and PSK
                        if (security == SecurityMode.WEP)
                        {
                            Authentication_mode = 2;
                        }
                        else
                        {
                            Authentication_mode = 0;
                        }

                    }

                    try
                    {
                        RS9110Helper.Join(Authentication_mode, (int)security, global::System.Text.Encoding.UTF8.GetBytes(PreSharedKey ?? ""), global::System.Text.Encoding.UTF8.GetBytes(ssid), 0 /*RSI_LISTEN_INTERVAL*/, 2, 1, (int)channelno, 0);
                    }
                    catch (Exception e)
                    {
                        if (e is NetworkInterfaceExtensionException)
                        {
                            if (((NetworkInterfaceExtensionException)e).errorCode ==
                                NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)
                            {
                                RecoverFromHardwareException();

                                throw;
                            }
                        }

                        switch (RS9110Helper.JoinLastError)
                        {
                            case 2:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined);

                            case 3:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.WrongSSID);

                            case 4:
                            case 8:
                            case 14:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AuthenticationFailed);

                            case 10:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.InvalidChannel);

                            default:
                                throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.UnKnownError);
                        }

                    }

                }
                else
                {
                    throw new NetworkInterfaceExtensionException(
                                    NetworkInterfaceExtensionException.ErrorCode.AlreadyJoined);
                }
            }
            else
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }
        }


        /// <summary>
        /// Disconnect the interface
        /// </summary>
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the NDF Is not open</exception> 
        /// <exception cref="NetworkInterfaceExtensionException">Thrown if the operation times out (NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)</exception>. 
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Disconnect()
        {
            if (IsOpen)
            {
                try
                {
                    RS9110Helper.Disconnect();
                }
                catch (Exception e)
                {
                    if (e is NetworkInterfaceExtensionException)
                    {
                        if (((NetworkInterfaceExtensionException)e).errorCode ==
                            NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout)
                        {
                            RecoverFromHardwareException();
                        }
                    }

                    throw;
                }
            }
            else
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.NotOpen);
            }

        }

        /// <summary>
        /// RS9110 does not give us a reason for the request timeout which could be the result of a lot of things.
        /// The most common reason is that a previous operation has aborted in the middle 
        /// leaving the last in middle as well. The best way to resolve this issue is to 
        /// cancel everything go back to clean state and try again. 
        /// Note for some reason the sending the request the first time produces an exception in the driver
        /// but doesn't reset the simple hardware atleast not usually.
        /// </summary>
        private void RecoverFromHardwareException()
        {
            if (IsOpen)
            {
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        RS9110Helper.TriggerContinuation_Helper();
                    }

                    RS9110Helper.DisconnectRequest();

                    for (int i = 0; i < 10; i++)
                    {
                        RS9110Helper.TriggerContinuation_Helper();
                    }
                }
                catch
                {
                    RS9110Helper.TriggerContinuation_Helper();
                }
            }

        }
 
        #endregion


    }



}
