// Firmware stand-in for the natives of RENVABEX.Premium.Net.RS9110Helper and WiFiRS9110 (006): the
// RS9110 Wi-Fi module on SPI, which answers each request by queueing the event that the driver polls for.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using RENVABEX.Premium.Net;

namespace Firmware
{
    public static class RENVABEX_Premium_Net_RS9110Helper
    {
        /// <summary>The version of the module firmware that the board's firmware uploads: the driver's.</summary>
        private const string ImageVersion = "4.4.5";
        /// <summary>A BSSID record: channel, security mode, RSSI, SSID (32 bytes), network type, MAC (6 bytes).</summary>
        private const int BssidRecordSize = 42;
        /// <summary>A scan record: the BSSID record's first part, up to the end of the SSID.</summary>
        private const int ScanRecordSize = 35;
        private const ushort WrongSsid = 3;
        private const ushort AuthenticationFailed = 4;

        /// <summary>An access point (or ad-hoc network) in range of the module.</summary>
        public sealed class AccessPoint
        {
            public uint Channel;
            public SecurityMode Security;
            public int Rssi;
            public string Ssid;
            public NetworkType Type;
            public byte[] Mac = new byte[6];
            public string Key = "";
        }

        /// <summary>The networks in range of the module.</summary>
        public static readonly List<AccessPoint> AccessPoints = new List<AccessPoint>();

        /// <summary>The version of the firmware in the module.</summary>
        public static string FirmwareVersion = ImageVersion;

        /// <summary>The module's MAC address.</summary>
        public static byte[] MacAddress = { 0x02, 0x00, 0x00, 0x00, 0x91, 0x10 };

        /// <summary>The thread that last asked the module for its event: the driver's polling thread.</summary>
        public static Thread Poller { get; private set; }

        private static readonly object sync = new object();
        private static readonly Queue<RS9110EventType> events = new Queue<RS9110EventType>();
        private static List<AccessPoint> found = new List<AccessPoint>();
        private static bool linked;
        private static ushort joinLastError;
        private static int connectionStatus;
        private static byte[] queriedMac = new byte[6];
        private static string queriedVersion = string.Empty;

        private static void Answer(RS9110EventType eventType)
        {
            lock (sync) events.Enqueue(eventType);
        }

        /// <summary>The string up to its first NUL, as the module reads an SSID.</summary>
        private static string UpToNul(string text)
        {
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        private static int Records(byte[] buffer, int size)
        {
            lock (sync)
            {
                for (int i = 0; i < found.Count; i++)
                {
                    AccessPoint ap = found[i];
                    byte[] record = new byte[BssidRecordSize];
                    record[0] = (byte)ap.Channel;
                    record[1] = (byte)ap.Security;
                    record[2] = (byte)ap.Rssi;
                    byte[] ssid = Encoding.UTF8.GetBytes(ap.Ssid);
                    Array.Copy(ssid, 0, record, 3, Math.Min(ssid.Length, 32));
                    record[35] = (byte)ap.Type;
                    Array.Copy(ap.Mac, 0, record, 36, 6);
                    Array.Copy(record, 0, buffer, i * size, size);
                }
                return found.Count;
            }
        }

        /// <summary>Kicks the driver's SPI state machine: the stand-in's requests complete at once.</summary>
        internal static void TriggerContinuation_Helper()
        {
        }

        /// <summary>The SPI wiring of the module: the stand-in has no bus to set up.</summary>
        internal static void SetHalConfig_Helper(int spi, int CS, int ExtInt, int clockRate)
        {
        }

        /// <summary>Sets up the driver's SPI continuations: the stand-in has none.</summary>
        internal static void RS9110_InitContinuations_helper()
        {
        }

        internal static void RS9110_UninitContinuations_helper()
        {
        }

        /// <summary>Starts talking to the module, which comes out of reset: no link, no pending event.</summary>
        internal static void InitSPIInterfaceRequest()
        {
            lock (sync)
            {
                events.Clear();
                linked = false;
                joinLastError = 0;
            }
        }

        internal static RS9110EventType GetEvent()
        {
            Poller = Thread.CurrentThread;
            lock (sync) return events.Count > 0 ? events.Dequeue() : RS9110EventType.None;
        }

        /// <summary>Boots the module: 0 runs its firmware, 1 uploads the board's firmware image to it.</summary>
        internal static void SetBootloadOption(int choice)
        {
            if (choice == 0)
            {
                Answer(RS9110EventType.CardReady);
            }
            else if (choice == 1)
            {
                FirmwareVersion = ImageVersion;
                Answer(RS9110EventType.ImageUpgrade);
            }
        }

        internal static void QueryMACAddress()
        {
            lock (sync) queriedMac = MacAddress == null ? new byte[6] : (byte[])MacAddress.Clone();
        }

        internal static void GetMACAddress(byte[] mac)
        {
            lock (sync) Array.Copy(queriedMac, mac, 6);
        }

        /// <summary>Sets the radio band: the stand-in's radio has the one.</summary>
        internal static void BandRequest(int band)
        {
        }

        /// <summary>Initializes the module's radio: the stand-in's is always ready.</summary>
        internal static void InitRequest()
        {
        }

        /// <summary>Scans for the networks on the channel (0: all) with the SSID (empty: all).</summary>
        internal static void ScanRequest(uint channelno, string SSID)
        {
            string ssid = UpToNul(SSID ?? string.Empty);
            lock (sync)
            {
                found = AccessPoints.FindAll(ap =>
                    (channelno == 0 || ap.Channel == channelno) && (ssid.Length == 0 || ap.Ssid == ssid));
            }
            Answer(RS9110EventType.ScanDone);
        }

        internal static int get_ScanReponseSize()
        {
            lock (sync) return found.Count * ScanRecordSize;
        }

        internal static int GetScanResponse(byte[] ScanRsp)
        {
            return Records(ScanRsp, ScanRecordSize);
        }

        internal static void BssidRequest()
        {
            Answer(RS9110EventType.BSSIDScanDone);
        }

        internal static int get_BssidReponseSize()
        {
            lock (sync) return found.Count * BssidRecordSize;
        }

        internal static int GetBssidResponse(byte[] ScanRsp)
        {
            return Records(ScanRsp, BssidRecordSize);
        }

        /// <summary>
        /// Joins the network of the SSID in range (ibssMode 0) with the key, or hosts an ad-hoc
        /// network (ibssMode 1): JoinDone, or DisconnectDone with the error in JoinLastError.
        /// </summary>
        internal static void JoinRequest(int networkType, int securityMode, byte[] PSK, byte[] SSID, int dataRate,
            int powerValue, int ibssMode, int channelno, int action)
        {
            string ssid = UpToNul(Encoding.UTF8.GetString(SSID));
            string key = Encoding.UTF8.GetString(PSK);
            bool joined;
            lock (sync)
            {
                AccessPoint ap = AccessPoints.Find(a => a.Ssid == ssid && (channelno == 0 || a.Channel == channelno));
                if (ibssMode == 1) joinLastError = 0;
                else if (ap == null) joinLastError = WrongSsid;
                else if (ap.Security != SecurityMode.Open && ap.Key != key) joinLastError = AuthenticationFailed;
                else joinLastError = 0;
                linked = joined = joinLastError == 0;
            }
            Answer(joined ? RS9110EventType.JoinDone : RS9110EventType.DisconnectDone);
        }

        internal static ushort get_JoinLastError()
        {
            lock (sync) return joinLastError;
        }

        internal static void PowerSavRequeste(int sleepMode, int beaconInterval)
        {
            Answer(RS9110EventType.PowerSaveDone);
        }

        internal static void QueryFirmwareVersion()
        {
            lock (sync) queriedVersion = FirmwareVersion ?? string.Empty;
        }

        internal static string GetFirmwareVersion()
        {
            lock (sync) return queriedVersion;
        }

        internal static void DisconnectRequest()
        {
            lock (sync) linked = false;
            Answer(RS9110EventType.DisconnectDone);
        }

        internal static void QueryConnectionStatus()
        {
            lock (sync) connectionStatus = linked ? 1 : 0;
            Answer(RS9110EventType.ConnectionStatusDone);
        }

        /// <summary>The link state at the last query (1: linked); ErrorCode is left as given.</summary>
        internal static void GetConnectionStatusResponse(ref int state, ref uint ErrorCode)
        {
            lock (sync) state = connectionStatus;
        }
    }

    public static class RENVABEX_Premium_Net_WiFiRS9110
    {
        /// <summary>The stack's link on the Wi-Fi interface goes up or down: its availability event.</summary>
        internal static void lwip_network_uptime_completion_Helper(bool status)
        {
            RENVABEX_Premium_Net_NetworkInterfaceExtension.PostAvailability(2, status);
        }
    }
}
