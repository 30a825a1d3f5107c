/*
 * Wraps native radio-module calls in blocking operations. A high-priority thread started by
 * Initialize polls the native event source every 200 ms and passes each event to the OnEvent
 * subscribers, among them RS9110Helper_OnEvent, which sets the wait handle for the matching
 * operation. Scan, Join, Disconnect and IsLinkConnected_Helper each reset their handle, send a
 * native request and then block until that handle is set or a timeout elapses, throwing
 * NetworkInterfaceExtensionException on timeout. The static flags _isJoined and _isDisconnected
 * carry the outcome from the poll thread to the waiting caller. No handle is ever set unless
 * CheckForEvent is running, so Initialize must come first.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Net.NetworkInformation;
using Microsoft.SPOT.Hardware;

namespace RENVABEX.Premium.Net
{
    /// <summary>
    /// GetEvent returns these codes. RS9110Helper_OnEvent acts only on ScanDone, JoinDone,
    /// DisconnectDone, BSSIDScanDone and ConnectionStatusDone and ignores the rest. None means the
    /// poll found nothing to dispatch.
    /// </summary>
    internal enum RS9110EventType
    {
        None = 0,                          // No event 
        CardReady = 1,                     // Max2331 State Indication: Card Ready   
        InitDone = 2,                      // Max2331 State Indication:Initializations Done  
        ScanDone = 3,                      // Max2331 State Indication:Scan Done
        JoinDone = 4,                      // Max2331 State Indication:Join Done
        PowerSaveDone = 5,                 // Max2331 State Indication:Powersave Done
        UnknownEvent = 6,                  // Max2331 State Indication:Unknown event  
        ImageUpgrade = 7,                  // Max2331 State Indication:Firmware Upgrade
        DisconnectDone = 8,                // Max2331 State Indication : Disconnect Done
        BandDone = 10,                     // Max2331 State Indication : Band Done
        BSSIDScanDone = 11,                // Max2331 State Indication : BSSID Done
        ConnectionStatusDone = 15,         // Max2331 State Indication : Connection Status Done
    } // enum RS9110EventType

	
	internal delegate void RS9110HelperEventHandler(
		object sender, 
		RS9110HelperEventArgs Args
		);
	
    internal static class RS9110Helper
    {
        /// <summary>
        /// When true, the poll loop also sends a periodic connection-status query. It starts false
        /// and is not set anywhere in this class.
        /// </summary>
        public static bool firmwareisReady = false;

        /// <summary>
        /// Uninitialize signals this handle to end the CheckForEvent loop. It is replaced with a
        /// fresh unsignalled instance each time a new poll thread starts.
        /// </summary>
        private static AutoResetEvent _waitOnExit = new AutoResetEvent(false);
        /// <summary>
        /// The manual-reset handles below stay set until the next Reset. Each operation therefore
        /// resets its handle before sending its request, or a signal left from an earlier operation
        /// would satisfy the wait at once.
        /// </summary>
        private static ManualResetEvent _waitOnScan = new ManualResetEvent(false);
        private static ManualResetEvent _waitOnBssidScan = new ManualResetEvent(false);
        private static ManualResetEvent _waitOnJoin = new ManualResetEvent(false);
        /// <summary>
        /// RS9110Helper_OnEvent writes this flag on the poll thread, and Join reads it after its
        /// wait returns; _isDisconnected works the same way for Disconnect.
        /// </summary>
        private static bool _isJoined = false;
        private static ManualResetEvent _waitOnDisconnect = new ManualResetEvent(false);
        private static bool _isDisconnected = false;
        private static ManualResetEvent _waitOnConnectionStatusResponse = new ManualResetEvent(false);

        private static Thread _pollEventThread;

        public const string DriverVersionNumber = "4.4.5";

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void TriggerContinuation_Helper();


        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetHalConfig_Helper(int spi, int CS, int ExtInt, int clockRate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void RS9110_InitContinuations_helper();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void RS9110_UninitContinuations_helper();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void InitSPIInterfaceRequest();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static RS9110EventType GetEvent();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetBootloadOption(int choice);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void QueryMACAddress();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private extern static void GetMACAddress(byte[] mac);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void BandRequest(int band);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void InitRequest();


        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void ScanRequest(uint  channelno, string SSID);

        /// <summary>
        /// Size of the scan result reported by the module. Scan uses it only to decide whether to
        /// fetch the BSSID list.
        /// </summary>
        public extern static int ScanReponseSize
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int GetScanResponse(byte[] ScanRsp);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void BssidRequest();

        public extern static int BssidReponseSize
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int GetBssidResponse(byte[] ScanRsp);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void JoinRequest(
                int networkType,
                int securityMode,
                byte[] PSK,
                byte[] SSID,
                int dataRate,
                int powerValue,
                int ibssMode,
                int channelno,
				int action
                );

        public extern static ushort JoinLastError
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void PowerSavRequeste(
                int sleepMode,
                int beaconInterval
                );

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void QueryFirmwareVersion();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetFirmwareVersion();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void DisconnectRequest();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void QueryConnectionStatus();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void GetConnectionStatusResponse(ref int state, ref UInt32 ErrorCode);

        /// <summary>
        /// Backing delegate for OnEvent. For static members, the synchronized add and remove lock
        /// on the type, the same lock taken by the synchronized operations below.
        /// </summary>
        private static RS9110HelperEventHandler _onEvent = null;

        public static event RS9110HelperEventHandler OnEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _onEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _onEvent -= value;
            }
        }

        /// <summary>
        /// Poll loop body for _pollEventThread. Each pass may send a status query, then fetches at
        /// most one event and hands it to the subscribers with a null sender.
        /// </summary>
        public static void CheckForEvent()
        {
            int connectionStatusCount = 0;

            // Each wait lasts up to 200 ms and returns true only after Uninitialize signals exit,
            // which ends the loop.
            while (!_waitOnExit.WaitOne(200, true))
            {
                connectionStatusCount++;

                // The counter passes 10 on every eleventh pass, so the status query goes out about
                // every 2.2 seconds while firmwareisReady is true. Its ConnectionStatusDone reply
                // also sets _waitOnConnectionStatusResponse.
                if (connectionStatusCount > 10)
                {
                    connectionStatusCount = 0;

                    if (firmwareisReady)
                    {
                        QueryConnectionStatus();
                    }
                }

                // GetEvent is not called at all while no handler is attached.
                if (_onEvent != null)
                {
                    RS9110EventType eventType = GetEvent();

                    if (eventType != RS9110EventType.None)
                    {
                        _onEvent(null, new RS9110HelperEventArgs(eventType));
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the internal dispatcher and makes sure a poll thread is running.
        /// </summary>
        public static void Initialize()
        {
            OnEvent += new RS9110HelperEventHandler(RS9110Helper_OnEvent);

            // A thread is created only when none exists or the previous one has ended, so a second
            // call while polling runs starts no extra thread. The handler is still added on every
            // call.
            if (_pollEventThread == null)
            {
                // A fresh unsignalled exit event keeps a Set left by an earlier Uninitialize from
                // ending the new loop on its first wait.
                _waitOnExit = new AutoResetEvent(false);
                _pollEventThread = new Thread(new ThreadStart(CheckForEvent));
                _pollEventThread.Priority = ThreadPriority.Highest;
                _pollEventThread.Start();
            }
			else if(!_pollEventThread.IsAlive)
			{
				_waitOnExit = new AutoResetEvent(false);
				_pollEventThread = new Thread(new ThreadStart(CheckForEvent));
                _pollEventThread.Priority = ThreadPriority.Highest;
                _pollEventThread.Start();
			}
        }

        /// <summary>
        /// Removal matches the handler added by Initialize because delegates compare by target and
        /// method. The exit signal then stops the poll loop within one 200 ms wait; the thread is
        /// not joined.
        /// </summary>
        public static void Uninitialize()
        {
            OnEvent -= new RS9110HelperEventHandler(RS9110Helper_OnEvent);

            _waitOnExit.Set();
        }

        /// <summary>
        /// Sends a MAC query, waits 10 ms so the reply can arrive, then reads the six-byte address.
        /// </summary>
        public static byte[] MacAddress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                QueryMACAddress();
                Thread.Sleep(10);
                byte[] macAddress = new byte[6];
                uint sum = 0;
                // Reads up to three times and stops at the first read whose bytes are not all
                // zero. For example, if the first read sums to 0 and the second to 300, the second
                // is returned. Three all-zero reads give null. The sum is at most 6 × 255 = 1530,
                // so it cannot overflow.
                for (int i = 0; i < 3 && sum == 0; i++)
                {
                    GetMACAddress(macAddress);
                    sum = 0;
                    foreach (byte b in macAddress) sum += b;
                }

                if (sum > 0) return macAddress;
                else return null;
            }
        }

        /// <summary>
        /// Two-stage scan: a ScanDone wait, then a BSSID list fetch. Each stage has a 5-second
        /// timeout that throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int Scan(uint channelno, string SSID,out byte[] ScanRsp)
        {
            int bssidCount = 0;
            ScanRsp = null;

            _waitOnScan.Reset();
            ScanRequest(channelno, SSID);
            bool signaled = _waitOnScan.WaitOne(5000, true);

            if (signaled == false)
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
            }

            int size = ScanReponseSize;

            // With an empty scan result no BSSID request is sent, and the method returns 0 with
            // ScanRsp still null, so callers must check for null.
            if(size >0)
            {
            _waitOnBssidScan.Reset();
            BssidRequest();
            bool bssidSignaled = _waitOnBssidScan.WaitOne(5000, false);

            if (bssidSignaled == false)
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
            }
            size = BssidReponseSize;
            // The buffer is sized from BssidReponseSize, read after the BSSID event. The return
            // value is the count reported by GetBssidResponse, not the byte length.
            ScanRsp = new byte[size];
            bssidCount = GetBssidResponse(ScanRsp);

            }

            return bssidCount ;
        }

        /// <summary>
        /// Passes every argument unchanged to JoinRequest and waits up to 15 seconds. It returns
        /// normally only if JoinDone arrived.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Join(
                int networkType,
                int securityMode,
                byte[] PSK,
                byte[] SSID,
                int dataRate,
                int powerValue,
                int ibssMode,
                int channelno,
				int action
                )
        {
            _isJoined = false;
            _waitOnJoin.Reset();
            JoinRequest(networkType, securityMode, PSK, SSID, dataRate, powerValue, ibssMode, channelno,action);
            // The wait ends on either JoinDone or DisconnectDone, since both set _waitOnJoin.
            // After DisconnectDone, _isJoined is false, so a disconnect during a join ends it with
            // the plain Exception below instead of a timeout.
            bool signaled = _waitOnJoin.WaitOne(15000, true);

            if (signaled == false)
            {
                 throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
            }

            if (_isJoined) return;
            
            throw new Exception();			
        }

        /// <summary>
        /// Queries the version, waits 10 ms, then reads the result.
        /// </summary>
        public static string FirmwareVersionNumber
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                string firmwareVersion = null;
                QueryFirmwareVersion();
                Thread.Sleep(10);
                firmwareVersion = GetFirmwareVersion();
                // Reads at most three times in total. An empty string after the third read becomes
                // null.
                if (firmwareVersion == String.Empty) {
                    firmwareVersion = GetFirmwareVersion();
                    if (firmwareVersion == String.Empty) {
                        firmwareVersion = GetFirmwareVersion();
                    }
                }
                if (firmwareVersion == String.Empty)
                {
                    firmwareVersion = null;
                }

                return firmwareVersion;
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for DisconnectDone and throws a plain Exception if the wait ended
        /// without _isDisconnected being set.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Disconnect()
        {
            _waitOnDisconnect.Reset();
            _isDisconnected = false;
            DisconnectRequest();
            bool signaled = _waitOnDisconnect.WaitOne(10000, false);

            if (signaled == false)
            {
                throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
            }

            if (_isDisconnected) return;
            throw new Exception();
        }

        /// <summary>
        /// Sends its own status query and blocks up to 3 seconds for a ConnectionStatusDone event.
        /// The poll loop's periodic query can produce the same event.
        /// </summary>
        public static bool IsLinkConnected_Helper
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                int state = 0;
                uint ErrorCode = 0;
                _waitOnConnectionStatusResponse.Reset();
                QueryConnectionStatus();
                bool signaled = _waitOnConnectionStatusResponse.WaitOne(3000, false);
               
                if (signaled == false)
                {
                    throw new NetworkInterfaceExtensionException(NetworkInterfaceExtensionException.ErrorCode.HardwareCommunicationTimeout);
                }

                GetConnectionStatusResponse(ref state, ref ErrorCode);

                // Any positive state counts as connected; zero or negative counts as not.
                // ErrorCode is read but does not affect the result.
                if (state > 0)
                {
                    return true; 
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Runs on the poll thread and is not synchronized, so it can set a handle while a
        /// synchronized operation holds the type lock and waits on it.
        /// </summary>
        private static void RS9110Helper_OnEvent(object sender, RS9110HelperEventArgs Args)
        {
            switch (Args.eventType)
            {
                case RS9110EventType.ScanDone:
                    {
                        _waitOnScan.Set();
                        break;
                    }
                // Clears _isDisconnected so a later Disconnect starts from a joined state.
                case RS9110EventType.JoinDone:
                    {
                        _isJoined = true;
                        _isDisconnected = false;
                        _waitOnJoin.Set();
                        break;
                    }
                // Sets both handles, so a Join waiting at this moment also wakes and then fails on
                // _isJoined being false.
                case RS9110EventType.DisconnectDone:
                    {
                        _isJoined = false;
                        _isDisconnected = true;
                        _waitOnJoin.Set();
                        _waitOnDisconnect.Set();
                        break;
                    }

                case RS9110EventType.BSSIDScanDone:
                    {
                            _waitOnBssidScan.Set();
                            break;
                    }

                case RS9110EventType.ConnectionStatusDone:
                    {
                        _waitOnConnectionStatusResponse.Set();
                        break;
                    }
            }
        }
    }
}
