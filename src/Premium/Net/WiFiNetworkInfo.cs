using System;
using Microsoft.SPOT;

namespace RENVABEX.Premium.Net {
    /// <summary>
    /// This class contains the network information for a specific network
    /// </summary>
    public class WiFiNetworkInfo {
        /// <summary>
        /// Creates an empty WiFiNetworkInfo object.
        /// </summary>
        public WiFiNetworkInfo() {
            ChannelNumber = 0;
            SecMode = SecurityMode.Open;
            networkType = NetworkType.AdHoc;
            SSID = string.Empty;
            PhysicalAddress = new byte[6];
        }


        /// <summary>
        /// Creates a WiFiNetworkInfo with the same properties as another object.
        /// </summary>
        /// <param name="networkInfo">Object to clone</param>
        public WiFiNetworkInfo(WiFiNetworkInfo networkInfo) {
            ChannelNumber = networkInfo.ChannelNumber;
            SecMode = networkInfo.SecMode;
            RSSI = networkInfo.RSSI;
            SSID = networkInfo.SSID;
            networkType = networkInfo.networkType;
            PhysicalAddress = new byte[networkInfo.PhysicalAddress.Length];
            Array.Copy(networkInfo.PhysicalAddress, PhysicalAddress, PhysicalAddress.Length);
        }

        /// <summary>
        /// Creates a WiFiNetworkInfo object from vauels.
        /// </summary>
        /// <param name="channelno">Channel number</param>
        /// <param name="security">Security mode</param>
        /// <param name="ssid">Network SSID</param>
        /// <param name="type">Network type</param>
        public WiFiNetworkInfo(uint channelno, SecurityMode security, string ssid, NetworkType type) {
            ChannelNumber = channelno;
            SecMode = security;
            SSID = ssid;
            networkType = type;
            PhysicalAddress = new byte[6];
        }

        /// <summary>
        /// The network's channel number.
        /// </summary>
        public uint ChannelNumber;
        /// <summary>
        /// Security mode.
        /// </summary>
        public SecurityMode SecMode;
        /// <summary>
        /// Received signal strength
        /// </summary>
        public int RSSI;
        /// <summary>
        /// The network's ssid.
        /// </summary>
        public string SSID;

        public NetworkType networkType;
        /// <summary>
        /// The network's physical address
        /// </summary>
        public byte[] PhysicalAddress;


    }

}
