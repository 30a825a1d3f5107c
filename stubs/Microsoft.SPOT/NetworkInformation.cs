// Stand-in for the board framework's Microsoft.SPOT.Net.NetworkInformation: the board's network
// interfaces, one for each index that NetworkInterfaceExtension reserves.
namespace Microsoft.SPOT.Net.NetworkInformation
{
    public class NetworkInterface
    {
        /// <summary>Built-in Ethernet, ENC28J60 Ethernet, RS9110 Wi-Fi and the PPP serial modem.</summary>
        private const int InterfaceCount = 4;

        private NetworkInterface()
        {
        }

        public static NetworkInterface[] GetAllNetworkInterfaces()
        {
            NetworkInterface[] interfaces = new NetworkInterface[InterfaceCount];
            for (int i = 0; i < InterfaceCount; i++) interfaces[i] = new NetworkInterface();
            return interfaces;
        }
    }
}
